namespace CommonInterfaces
{
	/// <summary>
	/// Names of the entries that a server connection is set up from.
	/// </summary>
	public class ServerInterface
	{
		public class Server_Certificates
		{
			public const string CLIENT_CERTIFICATE = "ClientCertificate";
		}

		public class Server_Credentials
		{
			public const string USER_NAME = "UserName";
		}
	}
}
