using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using PelreRexBugHandler;

namespace CyreZo
{
    /// <summary>
    /// Authentication mode of a wireless profile.
    /// </summary>
    public enum WLANAuthMode
    {
        OPEN,
        SHARED,
        WPA_PSK,
        WPA,
        WPA2_PSK,
        WPA2
    }

    /// <summary>
    /// Data encryption of a wireless profile.
    /// </summary>
    public enum WLANDataEncr
    {
        NONE,
        WEP,
        TKIP,
        AES
    }

    /// <summary>
    /// Zero Configuration Settings implemenation from native wrapped through Utilities DLL.
    /// </summary>
    public class ZeroConfigSettings
    {
		public enum _Encryption
		{
			Encryption_None = 1,
			Encryption_WEP = 2,
			Encryption_TKIP = 4,
			Encryption_AES = 8
		}


		public enum _Authentication
		{
			Authentication_Open = 1,
			Authentication_Shared = 2,
			Authentication_WPA = 4,
			Authentication_WPAPSK = 8,
			Authentication_WPA_NONE = 10,
			Authentication_WPA2 = 20,
			Authentication_WPA2PSK = 40
		}

		/// <summary>
		/// Holds all fields required to specify a wireless profile
		/// </summary>
		struct ProfileInfo
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string AdapterID;
			[MarshalAs(UnmanagedType.LPStr)]
			public string szSSID;
			public _Authentication auth;
			public _Encryption enc;
			[MarshalAs(UnmanagedType.LPStr)]
			public string szNetworkKey;
			public int ikeyIndex;
			public bool bIEEE8021XEnabled;
		}
        [DllImport("Utilities.dll", CharSet=CharSet.Auto, SetLastError = true)]
        private static extern bool applyZCProfile(ref ProfileInfo profileInfo, ref int iStatus, int checkBox, int securityType);

		/// <summary>
		/// Enables/disables 802.11 LAN settings.
		/// </summary>
		/// <param name="bStatus">TRUE to enable and FALSE to disable.</param>
		/// <param name="status">Status of enabling/disabling 802.11 LAN settings</param>
		/// <returns>TRUE if success, else FALSE.</returns>
        [DllImport("Utilities.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean enable802LANSetting(Boolean bStatus, ref Int32 status);


        /// <summary>
        /// Sets WLAN settings after importing the profile.
        /// </summary>
        [DllImport("Utilities.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean setWLANSetting();

		/// <summary>
		/// Creates a zero configuration profile
		/// </summary>
		/// <param name="strAdapterID">Szid of the adapter used to connect</param>
		/// <param name="strSSID">The Service set identity</param>
		/// <param name="keyValue">The value of network key</param>
		/// <param name="keyIndex">The Index of network key.</param>
		/// <param name="bIEEE8021XEnabled">is IEEE802.1x enabled</param>
		public static bool CreateZCProfile(string strAdapterID, 
							string strSSID, 
							WLANAuthMode authMode, 
							WLANDataEncr dataEnc, 
							string keyValue, 
							int keyIndex, 
							bool bIEEE8021XEnabled, 
							int checkBox, 
							int securityType)
		{
			bool bSuccess = false;

			ProfileInfo profileInfo;
			profileInfo = new ProfileInfo();

			int status = 0;

			try
			{
				profileInfo.AdapterID = strAdapterID;
				profileInfo.szSSID = strSSID;
				if(authMode == WLANAuthMode.OPEN)
                    profileInfo.auth = _Authentication.Authentication_Open;
				else if(WLANAuthMode.SHARED==authMode)
					profileInfo.auth = _Authentication.Authentication_Shared;
				else if(WLANAuthMode.WPA_PSK==authMode)
					profileInfo.auth = _Authentication.Authentication_WPAPSK;
				else if(WLANAuthMode.WPA==authMode)
					profileInfo.auth = _Authentication.Authentication_WPA;
				else if(WLANAuthMode.WPA2_PSK==authMode)
					profileInfo.auth = _Authentication.Authentication_WPA2PSK;
				else if(WLANAuthMode.WPA2==authMode)
					profileInfo.auth = _Authentication.Authentication_WPA2;
				else
					profileInfo.auth = _Authentication.Authentication_Open;

				if(WLANDataEncr.WEP==dataEnc)
					profileInfo.enc = _Encryption.Encryption_WEP;
				else if(WLANDataEncr.TKIP==dataEnc)
					profileInfo.enc = _Encryption.Encryption_TKIP;
				else if(WLANDataEncr.AES==dataEnc)
					profileInfo.enc = _Encryption.Encryption_AES;
				else
					profileInfo.enc = _Encryption.Encryption_None;

			
				profileInfo.szNetworkKey = keyValue;
				profileInfo.ikeyIndex = keyIndex;
				profileInfo.bIEEE8021XEnabled = bIEEE8021XEnabled;
				
				StopService("WZCSVC");

				System.Threading.Thread.Sleep(2000);

				bSuccess = applyZCProfile(ref profileInfo, ref status, checkBox, securityType);

				if(!bSuccess)
					StartService("WZCSVC");
			}
			catch(Exception ex)
			{
				StartService("WZCSVC");
				BugsHandler.Instance.Log(ex, "CyreZo");
				bSuccess = false;
			}
			finally
			{}
			return bSuccess;
		}

		/// <summary>
		/// checks whether service exists
		/// </summary>
		/// <param name="strServName"></param>
		/// <returns></returns>
		public static bool ServiceExists(string strServName)
		{
			bool bSuccess = false;
			try
			{
				foreach (ServiceController serviceController in ServiceController.GetServices())
				{
					if(serviceController.ServiceName.ToUpper().Trim() == strServName.ToUpper().Trim())
					{
						bSuccess = true;
						break;
					}
				}
			}
			catch(Exception ex)
			{
				BugsHandler.Instance.Log(ex, false);
			}
			return bSuccess;
		}

		/// <summary>
		/// starts a service specified by the strServName.
		/// </summary>
		/// <param name="strServName"></param>
		public static void StartService(string strServName)
		{
			ServiceController service = new ServiceController();

			try
			{
				if (!ServiceExists(strServName))
				{
					throw new System.ApplicationException(strServName + " service does not exist.");
				}

				service.ServiceName = strServName;
				BugsHandler.Instance.Log("GUIContext StopService", "Current status of " + strServName + " " + service.Status.ToString());
				service.Start();
				service.WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 0, 10, 0));
			}
			catch(Exception ex)
			{
				BugsHandler.Instance.Log(ex, false);
			}
			finally
			{
				service.Close();
				service.Dispose();
			}
		}

		/// <summary>
		/// stops a service specified by the strServName.
		/// </summary>
		/// <param name="strServName"></param>
		public static void StopService(string strServName)
		{
			ServiceController service = new ServiceController();

			try
			{
				if (!ServiceExists(strServName))
				{
					throw new System.ApplicationException(strServName + " service does not exist.");
				}

				service.ServiceName = strServName;
				BugsHandler.Instance.Log("GUIContext StopService", "Current status of " + strServName + " " + service.Status.ToString());
				service.Stop();
				service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 10, 0));
			}
			catch(Exception ex)
			{
				BugsHandler.Instance.Log(ex, false);
			}
			finally
			{
				service.Close();
				service.Dispose();
			}
		}
    }
}
