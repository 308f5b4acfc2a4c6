using System;

namespace PelreRexBugHandler
{
	/// <summary>
	/// Logs the errors and notes of the library, one line each on standard error.
	/// </summary>
	public class BugsHandler
	{
		private static readonly BugsHandler instance = new BugsHandler();

		public static BugsHandler Instance
		{
			get
			{
				return instance;
			}
		}

		public void Log(Exception ex, string source)
		{
			Console.Error.WriteLine(source + ": " + ex.GetType().Name + ": " + ex.Message);
		}

		public void Log(Exception ex, bool isFatal)
		{
			Console.Error.WriteLine((isFatal ? "fatal: " : "") + ex.GetType().Name + ": " + ex.Message);
		}

		public void Log(string source, string message)
		{
			Console.Error.WriteLine(source + ": " + message);
		}
	}
}
