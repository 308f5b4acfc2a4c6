/*
 * Checks that ValidateEntries gives no message when both the certificate and user-name keys are
 * present, and exactly the message of the key that is missing otherwise.
 */
using System.Collections.Specialized;
using CommonInterfaces;
using CyreZo.Utilities;
using Xunit;

namespace CyreZo.Tests
{
	public class ValidationTests
	{
		static OrderedDictionary Entries(params string[] keys)
		{
			OrderedDictionary entries = new OrderedDictionary();
			foreach (string key in keys)
				entries.Add(key, "value");
			return entries;
		}

		[Fact]
		public void ValidateEntriesNamesEachMissingKey()
		{
			Assert.Empty(ValidationUtilities.ValidateEntries(Entries(ServerInterface.Server_Certificates.CLIENT_CERTIFICATE,
				ServerInterface.Server_Credentials.USER_NAME)));
			Assert.Equal(new[] { "Please Select a Client Certificate" },
				ValidationUtilities.ValidateEntries(Entries(ServerInterface.Server_Credentials.USER_NAME)));
			Assert.Equal(new[] { "Please Provide a Valid User Name" },
				ValidationUtilities.ValidateEntries(Entries(ServerInterface.Server_Certificates.CLIENT_CERTIFICATE)));
		}
	}
}
