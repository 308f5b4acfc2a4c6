using System;
using Microsoft.Win32;
using Xunit;

namespace CyreZo.Tests
{
	public class ZeroConfigSettingsTests
	{
		[Fact]
		public void AProfileAppliesOnlyWithAValidKeyAndSetWlanSettingFollowsIt()
		{
			Assert.False(ZeroConfigSettings.setWLANSetting());
			Assert.False(ZeroConfigSettings.CreateZCProfile("eth0", "HomeNet", WLANAuthMode.SHARED, WLANDataEncr.WEP, "abcdefg", 1, false, 0, 0));
			Assert.False(ZeroConfigSettings.setWLANSetting());
			Assert.True(ZeroConfigSettings.CreateZCProfile("eth0", "HomeNet", WLANAuthMode.WPA2_PSK, WLANDataEncr.AES, "correct horse", 1, false, 0, 0));
			Assert.True(ZeroConfigSettings.setWLANSetting());
		}

		[Fact]
		public void StopAndStartChangeARegisteredServicesState()
		{
			const string services = @"SYSTEM\CurrentControlSet\Services";
			// The first key of the path that isn't there yet is removed again afterwards, with what is below it.
			string created = services + @"\CyreZoTestService";
			foreach (string key in new[] { "SYSTEM", @"SYSTEM\CurrentControlSet", services })
				if (Registry.LocalMachine.OpenSubKey(key) == null)
				{
					created = key;
					break;
				}
			Registry.LocalMachine.CreateSubKey(services + @"\CyreZoTestService").Close();
			try
			{
				Assert.True(ZeroConfigSettings.ServiceExists("CyreZoTestService"));
				ZeroConfigSettings.StopService("CyreZoTestService");
				Assert.Equal(1, Registry.LocalMachine.OpenSubKey(services + @"\CyreZoTestService").GetValue("Status"));
				ZeroConfigSettings.StartService("CyreZoTestService");
				Assert.Equal(4, Registry.LocalMachine.OpenSubKey(services + @"\CyreZoTestService").GetValue("Status"));
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(created);
			}
		}

		[Fact]
		public void AnUnregisteredServiceDoesNotExistAndStartingItOnlyLogs()
		{
			Assert.False(ZeroConfigSettings.ServiceExists("CyreZoNoSuchService"));
			ZeroConfigSettings.StartService("CyreZoNoSuchService");
		}
	}
}
