/*
 * Checks the Zero Config and service helpers against services registered as registry keys, where
 * the value Status is 1 for Stopped and 4 for Running. register creates only what was missing, and
 * finally removes it again.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace CyreZo.Tests
{
	public class ZeroConfigSettingsTests
	{
		const string services = @"SYSTEM\CurrentControlSet\Services";

		// Registers the service and returns the first key of its path that wasn't there yet, to be
		// removed again afterwards with what is below it (null if the service was registered).
		static string register(string service)
		{
			string created = null;
			// The keys are checked from the outermost level down, so the first missing one is the
			// top of everything CreateSubKey adds below.
			foreach (string key in new[] { "SYSTEM", @"SYSTEM\CurrentControlSet", services, services + @"\" + service })
				if (created == null && Registry.LocalMachine.OpenSubKey(key) == null)
					created = key;
			Registry.LocalMachine.CreateSubKey(services + @"\" + service).Close();
			return created;
		}

		[Fact]
		public void AProfileAppliesOnlyWithAValidKeyAndSetWlanSettingFollowsIt()
		{
			string created = register("WZCSVC");
			try
			{
				// No profile has been applied yet, so the settings report false.
				Assert.False(ZeroConfigSettings.setWLANSetting());
				// A shared-key WEP profile with the 7-character key "abcdefg" is not applied.
				Assert.False(ZeroConfigSettings.CreateZCProfile("eth0", "HomeNet", WLANAuthMode.SHARED, WLANDataEncr.WEP, "abcdefg", 1, false, 0, 0));
				// A profile that isn't applied starts the service again.
				Assert.Equal(4, Registry.LocalMachine.OpenSubKey(services + @"\WZCSVC").GetValue("Status"));
				Assert.False(ZeroConfigSettings.setWLANSetting());
				// A WPA2-PSK/AES profile is applied, and setWLANSetting then reports true.
				Assert.True(ZeroConfigSettings.CreateZCProfile("eth0", "HomeNet", WLANAuthMode.WPA2_PSK, WLANDataEncr.AES, "correct horse", 1, false, 0, 0));
				Assert.True(ZeroConfigSettings.setWLANSetting());
			}
			finally
			{
				// A service that was already registered is left as it was.
				if (created != null)
					Registry.LocalMachine.DeleteSubKeyTree(created);
			}
		}

		[Fact]
		public void StopAndStartChangeARegisteredServicesState()
		{
			string created = register("CyreZoTestService");
			try
			{
				Assert.True(ZeroConfigSettings.ServiceExists("CyreZoTestService"));
				ZeroConfigSettings.StopService("CyreZoTestService");
				// Stop writes 1 (Stopped) and Start writes 4 (Running).
				Assert.Equal(1, Registry.LocalMachine.OpenSubKey(services + @"\CyreZoTestService").GetValue("Status"));
				ZeroConfigSettings.StartService("CyreZoTestService");
				Assert.Equal(4, Registry.LocalMachine.OpenSubKey(services + @"\CyreZoTestService").GetValue("Status"));
			}
			finally
			{
				if (created != null)
					Registry.LocalMachine.DeleteSubKeyTree(created);
			}
		}

		[Fact]
		public void AnUnregisteredServiceDoesNotExistAndStartingItOnlyLogs()
		{
			Assert.False(ZeroConfigSettings.ServiceExists("CyreZoNoSuchService"));
			// Starting a service that isn't registered must not throw.
			ZeroConfigSettings.StartService("CyreZoNoSuchService");
		}
	}
}
