/*
 * Checks an entry dictionary for the client certificate and user name keys, and collects a prompt
 * for each one that is missing.
 */
using System.Collections;
using System.Collections.Specialized;
using CommonInterfaces;

namespace CyreZo.Utilities
{
	/// <summary>
	/// Summary description for ValidationUtilities.
	/// </summary>
	public class ValidationUtilities
	{
		#region Constructor
		public ValidationUtilities()
		{
		}
		#endregion
		#region Public Functions

		/// <summary>
		/// Only the presence of each key is checked; a key with an empty value passes. An empty
		/// list means both keys were found.
		/// </summary>
		public static IList ValidateEntries(OrderedDictionary entries) 
		{
			ArrayList validationMessages = new ArrayList();
      if(!entries.Contains(ServerInterface.Server_Certificates.CLIENT_CERTIFICATE))
			{
				validationMessages.Add("Please Select a Client Certificate");
			}
			if(!entries.Contains(ServerInterface.Server_Credentials.USER_NAME))
			{
				validationMessages.Add("Please Provide a Valid User Name");
			}

			return validationMessages;
		}
		#endregion
	}
}
