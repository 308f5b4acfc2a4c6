/*
 * Checks the native declarations against what this machine reports. The adapter list read through
 * IP_ADAPTER_INFO is compared with .NET's interfaces. The MarshalPtr readers are tested on known
 * bytes and on a zero pointer. System information, the interface table, volume information and
 * serial timeouts are each checked after a round trip. Native buffers are freed in finally blocks,
 * so a failed assertion doesn't leak them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace CyreZo.Tests
{
	public class AdapterInfoTests
	{
		[Fact]
		public void GetAdaptersInfoListsTheInterfacesWithIPv4()
		{
			int size = 0;
			// A call with no buffer must fail with 111 and set size to what the second call needs.
			Assert.Equal(111, Win32Lib.GetAdaptersInfo(IntPtr.Zero, ref size));
			IntPtr buffer = Win32Lib.AllocateMemory((uint)size);
			Dictionary<string, IP_ADAPTER_INFO> adapters = new Dictionary<string, IP_ADAPTER_INFO>();
			try
			{
				Assert.Equal(0, Win32Lib.GetAdaptersInfo(buffer, ref size));
				// The adapter just added is read back as the last value to reach its Next. Two
				// adapters with the same name would make Add throw.
				for (IntPtr record = buffer; record != IntPtr.Zero; record = adapters.Values.Last().Next)
				{
					IP_ADAPTER_INFO adapter = new IP_ADAPTER_INFO(record);
					adapters.Add(adapter.AdapterName, adapter);
				}
			}
			finally
			{
				Win32Lib.DeallocateMemory(buffer);
			}
			// The name "lo" means the test expects a Linux loopback interface.
			Assert.Equal("127.0.0.1", adapters["lo"].IpAddressList.IPAddress.String);
			Assert.Equal("255.0.0.0", adapters["lo"].IpAddressList.IPMask.String);
			var withIPv4 = NetworkInterface.GetAllNetworkInterfaces()
				.Where(nic => nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
			// The names must match as sets, so only interfaces with an IPv4 address appear in the
			// list.
			Assert.Equal(withIPv4.Select(nic => nic.Name).OrderBy(n => n), adapters.Keys.OrderBy(n => n));
		}

		[Fact]
		public void MarshalPtrReadsWhatABufferHolds()
		{
			IntPtr buffer = Win32Lib.AllocateMemory(256);
			try
			{
				// -2 as 8 bytes is FE followed by seven FF bytes (little-endian). Narrower reads
				// at offset 8 give -2, 0xFFFFFFFE, 0xFFFE and the bytes FE FF.
				Marshal.WriteInt64(buffer, 8, -2);
				Marshal.WriteInt16(buffer, 16, 'Z');
				Marshal.Copy(Encoding.ASCII.GetBytes("ascii\0tail"), 0, buffer + 32, 10);
				// "wide\0tail" is 9 UTF-16 characters, so 18 bytes. The read below counts its
				// length in characters and stops at the zero.
				Marshal.Copy(Encoding.Unicode.GetBytes("wide\0tail"), 0, buffer + 96, 18);
				Assert.Equal(-2L, MarshalPtr.getLong(buffer, 8));
				Assert.Equal(-2, MarshalPtr.getInt(buffer, 8));
				Assert.Equal(uint.MaxValue - 1, MarshalPtr.getUInt(buffer, 8));
				Assert.Equal((short)-2, MarshalPtr.getShortInt(buffer, 8));
				Assert.Equal((ushort)0xFFFE, MarshalPtr.getUShortInt(buffer, 8));
				Assert.Equal('Z', MarshalPtr.getChar(buffer, 16));
				Assert.Equal(new byte[] { 0xFE, 0xFF }, MarshalPtr.getByteArray(buffer, 8, 2));
				Assert.Equal("ascii", MarshalPtr.getASCIIString(buffer, 32, 10));
				Assert.Equal("wide", MarshalPtr.getUnicodeString(buffer, 96, 9));
				Assert.Equal(new IntPtr(-2), MarshalPtr.getIntPtr(buffer, 8));
			}
			finally
			{
				Win32Lib.DeallocateMemory(buffer);
			}
			// A zero pointer gives 0, an empty string or a zero pointer instead of throwing.
			Assert.Equal(0, MarshalPtr.getInt(IntPtr.Zero, 0));
			Assert.Equal("", MarshalPtr.getASCIIString(IntPtr.Zero, 0, 4));
			Assert.Equal(IntPtr.Zero, MarshalPtr.getIntPtr(IntPtr.Zero, 0));
		}

		[Fact]
		public void DeclaredCallsAnswerAsTheMachineDoes()
		{
			SYSTEM_INFO system = new SYSTEM_INFO();
			Win32Lib.GetSystemInfo(ref system);
			Assert.Equal((uint)Environment.ProcessorCount, system.dwNumberOfProcessors);

			uint size = 0;
			// The same two-step pattern: the first call, with no buffer, must fail with 122 and
			// report the size.
			Assert.Equal(122u, Win32Lib.GetIfTable(IntPtr.Zero, ref size, true));
			IntPtr table = Win32Lib.AllocateMemory(size);
			try
			{
				Assert.Equal(0u, Win32Lib.GetIfTable(table, ref size, true));
				// The rows start after the table's 4-byte entry count.
				MIB_IFROW first = (MIB_IFROW)Marshal.PtrToStructure(table + 4, typeof(MIB_IFROW));
				Assert.Equal("lo", first.wszName);
				// The first row's MTU must equal the kernel's value for lo.
				Assert.Equal(uint.Parse(File.ReadAllText("/sys/class/net/lo/mtu")), first.dwMtu);
			}
			finally
			{
				Win32Lib.DeallocateMemory(table);
			}

			uint serial, longestName, flags;
			StringBuilder volumeName = new StringBuilder(64), fileSystem = new StringBuilder(64);
			Assert.True(Win32Lib.GetVolumeInformation("/", volumeName, 64, out serial, out longestName, out flags, fileSystem, 64));
			// The file system named for "/" must appear in its /proc/mounts line between the mount
			// point and the options.
			Assert.Contains(" / " + fileSystem + " ", File.ReadAllText("/proc/mounts"));
			Assert.Equal(255u, longestName);

			IntPtr port = Win32Lib.CreateFile("COM18", SerialPortConstants.GENERIC_READ, 0, 0, SerialPortConstants.OPEN_EXISTING, 0, 0);
			COMMTIMEOUTS set = new COMMTIMEOUTS { ReadTotalTimeoutConstant = 123 }, got = new COMMTIMEOUTS();
			// Timeouts written to the port must read back unchanged. The handle is closed before
			// the assertion, so it is released even when the check fails.
			Win32Lib.SetCommTimeouts(port, ref set);
			Win32Lib.GetCommTimeouts(port, ref got);
			Win32Lib.CloseHandle(port);
			Assert.Equal(123u, got.ReadTotalTimeoutConstant);
		}
	}
}
