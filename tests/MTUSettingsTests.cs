using System;
using Microsoft.Win32;
using Xunit;

namespace CyreZo.Tests
{
	// An adapter's MTU is the value "MTU" of its key under Tcpip's interfaces (the key of "lo" is
	// made here if it is missing); the value is put back afterwards. Mono's registry drops a key's
	// values from every open handle when one handle of it is closed, so each use opens it anew.
	public class MTUSettingsTests : IDisposable
	{
		const string LoopbackKey = "System\\\\CurrentControlSet\\\\Services\\\\Tcpip\\\\Parameters\\\\Interfaces\\\\lo";
		readonly object savedMtu;

		public MTUSettingsTests()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LoopbackKey))
				savedMtu = key.GetValue("MTU");
		}

		public void Dispose()
		{
			MTUSettings.IgnoreMTUSetting = false;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LoopbackKey, true))
				if (savedMtu == null)
					key.DeleteValue("MTU", false);
				else
					key.SetValue("MTU", savedMtu);
		}

		[Fact]
		public void SetMtuThenGetMtuReturnsTheValue()
		{
			MTUSettings settings = new MTUSettings();
			Assert.True(settings.SetMtu("lo", 1400));
			Assert.Equal(1400, Registry.LocalMachine.OpenSubKey(LoopbackKey).GetValue("MTU"));
			Assert.Equal("1400", settings.GetMTU("lo"));
		}

		[Fact]
		public void ZeroAndIgnoreMtuSettingLeaveTheValue()
		{
			MTUSettings settings = new MTUSettings();
			Assert.True(settings.SetMtu("lo", 1300));
			Assert.False(settings.SetMtu("lo", 0));
			MTUSettings.IgnoreMTUSetting = true;
			Assert.False(settings.SetMtu("lo", 1200));
			Assert.Equal("1300", settings.GetMTU("lo"));
		}

		[Fact]
		public void AnUnknownDeviceHasNoMtu()
		{
			MTUSettings settings = new MTUSettings();
			Assert.False(settings.SetMtu("nosuch", 1400));
			Assert.Equal("", settings.GetMTU("nosuch"));
		}
	}
}
