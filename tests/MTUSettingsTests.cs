using System;
using Microsoft.Win32;
using Xunit;

namespace CyreZo.Tests
{
	// Under Mono every adapter's MTU is the value "MTU" of HKEY_LOCAL_MACHINE's root key
	// (getRegistryPath names no key for an OS that it doesn't know); it is put back afterwards.
	public class MTUSettingsTests : IDisposable
	{
		readonly object savedMtu = Registry.LocalMachine.GetValue("MTU");

		public void Dispose()
		{
			MTUSettings.IgnoreMTUSetting = false;
			if (savedMtu == null)
				Registry.LocalMachine.DeleteValue("MTU", false);
			else
				Registry.LocalMachine.SetValue("MTU", savedMtu);
		}

		[Fact]
		public void SetMtuThenGetMtuReturnsTheValue()
		{
			MTUSettings settings = new MTUSettings();
			Assert.True(settings.SetMtu("lo", 1400));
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
