/*
 * Reads and writes a per-adapter MTU value in the TCP/IP interface registry keys of the local
 * machine. Adapters are found through WMI network adapter configuration instances. GetMTU and
 * SetMtu match adapters by a prefix of their description, take each match's SettingID, and open
 * the writable interface key through getRegistryPath. The WMI class is created once in the
 * constructor; the instance collection and the open key live in fields that each call replaces. A
 * static flag, reset to false by every construction, makes SetMtu refuse to write.
 */
using System;
using System.Management;  // System.Management.dll
using System.Net.NetworkInformation;   // System.dll
using Microsoft.Win32;

namespace CyreZo
{
	/// <summary>
	/// Summary description for MtuSettings.
	/// </summary>
	public class MTUSettings
	{
		/// <summary>
		/// Instance collection, reloaded at the start of GetMTU and SetMtu so that each call sees
		/// the adapters present at that moment.
		/// </summary>
		ManagementObjectCollection objMOC;
		RegistryKey regEntryKey;
		ManagementClass objMC;
        /// <summary>
        /// Shared by all instances; while it is true, SetMtu returns false before it touches WMI or
        /// the registry.
        /// </summary>
        private static bool ignoreMTUSetting;

        public static bool IgnoreMTUSetting
        {
            get
            {
                return ignoreMTUSetting;
            }
            set
            {
                ignoreMTUSetting = value;
            }
        }
        
		public MTUSettings()
		{
			try
			{
				regEntryKey = null;
				objMC= new ManagementClass("Win32_NetworkAdapterConfiguration");
				objMOC=objMC.GetInstances();
                ignoreMTUSetting = false;
			}catch(Exception exp)
			{
			}
		}

		/// <summary>
		/// Opens the adapter's interface key with write access. Every OS branch builds the same
		/// path, including the default branch for names that are not listed, so the OS name does
		/// not change the result. OpenSubKey yields null when the key is absent, and both callers
		/// check for that.
		/// </summary>
		private RegistryKey getRegistryPath(string adapterId)
		{

			string ipLocation=null;
			RegistryKey rMachine = Registry.LocalMachine;
			switch(getOperationSystemInformation())
			{
				case "Windows 2000":
					ipLocation= "System\\\\CurrentControlSet\\\\Services\\\\Tcpip\\\\Parameters\\\\Interfaces\\\\"+adapterId;
					rMachine = rMachine.OpenSubKey(ipLocation,true);
					break;
				case "Windows XP":
					ipLocation= "System\\\\CurrentControlSet\\\\Services\\\\Tcpip\\\\Parameters\\\\Interfaces\\\\"+adapterId;
					rMachine = rMachine.OpenSubKey(ipLocation,true);
					break;
				default:
				case "Windows Server 2003":
					ipLocation= "System\\\\CurrentControlSet\\\\Services\\\\Tcpip\\\\Parameters\\\\Interfaces\\\\"+adapterId;
					rMachine = rMachine.OpenSubKey(ipLocation,true);
					break;

			}
			return rMachine;
		}

		/// <summary>
		/// Maps platform and version numbers to a name. For example, NT version 5.1 gives Windows
		/// XP. A major version not listed here, such as 10, stays Unknown and falls to the default
		/// branch in getRegistryPath.
		/// </summary>
		private string getOperationSystemInformation()
		{
			OperatingSystem os= Environment.OSVersion;
			string osDescription="Unknown";

			switch( os.Platform)
			{
				case PlatformID.Win32Windows:
					switch (os.Version.Minor)
					{
						case 0:
							osDescription="Windows 95";
							break;
						case 10:
							osDescription="Windows 98";
							break;
						case 90:
							osDescription= "Windows ME";
							break;
					}
					break;
				case PlatformID.Win32NT:
					switch (os.Version.Major)
					{
						case 3:
							osDescription="Windws NT 3.51";
							break;
						case 4:
							osDescription="Windows NT 4";
							break;
						case 5:
							if (os.Version.Minor == 0)
								osDescription="Windows 2000";
							else if (os.Version.Minor == 1)
								osDescription="Windows XP";
							else if (os.Version.Minor == 2)
								osDescription="Windows Server 2003";
							break;
						case 6:
							osDescription="Longhorn";
							break;
					}
					break;
			}

			return osDescription;
		}


		/// <summary>
		/// This function is used to get the MTU on network interface.
		/// </summary>
		/// <param name="deviceName">device name of the interface whose MTU is required.</param>
		/// <returns>string - returns the MTU value on the interface</returns>
		public string GetMTU(string deviceName)
		{
			string mtuValue="";
			this.objMOC=null;
			objMOC=objMC.GetInstances();
			// Description is matched by prefix, so several adapters can match; each match
			// overwrites mtuValue and the last one wins. If nothing matches, the result is the
			// empty string.
			foreach(ManagementObject objMO in objMOC)
			{
				if (((string)objMO["Description"]).StartsWith(deviceName))
				{
					foreach(PropertyData property in objMO.Properties)
					{
						if (property.Name=="SettingID" && property.Value!=null)
						{
							regEntryKey = this.getRegistryPath(property.Value.ToString());
							if (regEntryKey!=null)
							{
								try
								{
									if (regEntryKey.GetValue("MTU")!= null)
										mtuValue=regEntryKey.GetValue("MTU").ToString();
									else
										mtuValue="0";
								}catch(Exception exp)
								{
									mtuValue="";
								}
								regEntryKey.Close();
							}
						}
					}
				}
			}
			return mtuValue;
		}
		/// <summary>
		/// Set MTU of the operating system for the application running on local machine.
		/// </summary>
		/// <param name="deviceName">the family name of the device whose mtu value has to be set</param>
		/// <param name="mtuValue">the value of MTU it has to be set on the interface.</param>
		/// <returns>true if setting is success else false</returns>
		public bool SetMtu(string deviceName, int mtuValue)
		{
			bool result=false;
			objMOC=null;
			try
			{
				
				if (IgnoreMTUSetting) return false;
				
				objMOC=objMC.GetInstances();
				
			}catch(Exception e)
			{
				result=false;
			}
			// A zero MTU or a failed enumeration returns false without any write.
			if (mtuValue==0 || objMOC==null)
				result=false;
			else
			{
				foreach(ManagementObject objMO in objMOC)
				{
					if (((string)objMO["Description"]).StartsWith(deviceName))
					{
						foreach(PropertyData property in objMO.Properties)
						{
							if (property.Name=="SettingID" && property.Value!=null)
							{
								regEntryKey = this.getRegistryPath(property.Value.ToString());
								if (regEntryKey!=null)
								{
									try
									{
										// The int is stored as a DWORD value. The result reflects
										// only the last matched adapter whose key opened; for
										// example, a failed write followed by a successful one
										// returns true.
										regEntryKey.SetValue("MTU",mtuValue);
										result=true;
									}catch
									{
										result=false;
									}
									regEntryKey.Close();
								}
							}
						}
					}
				}
			}
			return result;
		}
	}
}
