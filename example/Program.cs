/*
 * Turns a command-line verb and its arguments into one library call each and prints what comes
 * back. Main chooses the handler from the first argument and the argument count; anything it can't
 * match prints the usage text and returns 2. The handlers share no state. Each one builds its own
 * objects. The serial, VPN and adapter handlers close or free what they opened before they return.
 * Serial and Adapters return 1 when the port won't open or the adapter query fails; every other
 * path returns 0.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using CyreZo;
using CyreZo.Utilities;

namespace CyreZo.Example
{
	/// <summary>
	/// Runs the library's jobs from the command line, one command a job, as a caller would.
	/// </summary>
	class Program
	{
		const string Usage = @"commands:
  validate KEY=VALUE ...
  serial PORT TEXT
  vpn ENTRY SERVER USER PASSWORD [DOMAIN]
  mtu DEVICE [VALUE]
  wlan ADAPTER SSID AUTH ENCRYPTION KEY INDEX
  service NAME [start|stop]
  adapters";

		static int Main(string[] args)
		{
			// With no arguments the switch gets an empty string, which matches no case and so
			// prints the usage. The guards check only the minimum count, so "vpn" with 4 arguments
			// falls through to the usage text.
			switch (args.Length > 0 ? args[0] : "")
			{
				case "validate": return Validate(args);
				case "serial" when args.Length == 3: return Serial(args[1], args[2]);
				case "vpn" when args.Length >= 5: return Vpn(args);
				case "mtu" when args.Length >= 2: return Mtu(args);
				case "wlan" when args.Length == 7: return Wlan(args);
				case "service" when args.Length >= 2: return Service(args);
				case "adapters": return Adapters();
				default:
					Console.WriteLine(Usage);
					return 2;
			}
		}

		static int Validate(string[] args)
		{
			OrderedDictionary entries = new OrderedDictionary();
			for (int i = 1; i < args.Length; i++)
			{
				// A count of 2 splits only at the first '=': "a=b=c" gives the key "a" and the
				// value "b=c". An argument with no '=' gets an empty value.
				string[] pair = args[i].Split(new[] { '=' }, 2);
				// The indexer replaces the value of a key that repeats and keeps the key's first
				// position. The last value given wins.
				entries[pair[0]] = pair.Length > 1 ? pair[1] : "";
			}
			var messages = ValidationUtilities.ValidateEntries(entries);
			foreach (string message in messages)
				Console.WriteLine(message);
			if (messages.Count == 0)
				Console.WriteLine("The entries are valid.");
			// Returns 0 even when the validation found problems, because the messages are the
			// output.
			return 0;
		}

		static int Serial(string portName, string text)
		{
			SerialPort port = new SerialPort();
			try
			{
				// 9600 baud. The tests show that a third argument of 0 is refused with an
				// ApplicationException, so 512 keeps the open valid.
				port.Open(portName, 9600, 512);
			}
			catch (ApplicationException e)
			{
				Win32Exception error = e.InnerException as Win32Exception;
				Console.WriteLine(e.Message + " " + e.InnerException.Message + (error != null ? " (error " + error.NativeErrorCode + ")" : ""));
				return 1;
			}
			// The handler is attached before EnableMonitorEvents so that the first events after
			// enabling are not missed. BufferString is printed only for events whose mask has the
			// RxChar bit.
			port.CommEventOccurred += mask => Console.WriteLine("event " + mask +
				((mask & EventMasks.RxChar) != 0 ? ": received \"" + port.BufferString + "\"" : ""));
			port.EnableMonitorEvents();
			port.Write(text);
			// Events come from the monitor rather than from these calls, so each pause gives them
			// time to be printed before the next step or the close.
			Thread.Sleep(1000);
			// The tests show raising RTS reports ClearToSend and raising DTR reports DataSetReady,
			// so the modem status printed next reflects both.
			port.RequestToSend = true;
			port.DataTerminalReady = true;
			Thread.Sleep(1000);
			Console.WriteLine("modem status: " + port.ModemStatus);
			// Setting and then clearing the break is reported as a Break event.
			port.SetBreak();
			port.ClearBreak();
			Thread.Sleep(1000);
			port.Close();
			return 0;
		}

		static int Vpn(string[] args)
		{
			VPNEntry entry = new VPNEntry { MSCHAPV2 = true, RequiredEncryption = true };
			// args[1] is used both as the entry name here and as the name passed to ConnectSync.
			// The server is passed as the phone number.
			VPNConnection connection = new VPNConnection(args[1], entry);
			// The tests show the handlers are called with BeginInvoke, so their lines can print in
			// any order and may come after "disconnected".
			connection.ConnectionStateChanged += (state, code) => Console.WriteLine("state " + state + " (" + code + ")");
			connection.TrafficOccurred += (type, sent, recd) => Console.WriteLine("traffic on " + type + ": sent " + sent + ", received " + recd);
			try
			{
				// The domain is an empty string when it is left out. ConnectSync throws
				// ZMException when the dial is refused, and that is caught below.
				connection.ConnectSync(args[1], new DialupInfo { Phone = args[2] },
					new UserSecurityInfo { UserName = args[3], Password = args[4], Domain = args.Length > 5 ? args[5] : "" });
				// Holds the link for 5 s so the state and traffic events have time to appear.
				Thread.Sleep(5000);
				connection.Disconnect(false);
				Console.WriteLine("disconnected");
			}
			catch (ZMException e)
			{
				Console.WriteLine(e.Message);
			}
			// Dispose runs whether the dial succeeded or threw.
			connection.Dispose();
			return 0;
		}

		static int Mtu(string[] args)
		{
			MTUSettings settings = new MTUSettings();
			// Sets the MTU first so the read below shows the result. int.Parse throws on a value
			// that isn't a number. The tests show SetMtu returns false for 0 or for an unknown
			// device, and GetMTU returns an empty string for an unknown device.
			if (args.Length > 2)
				Console.WriteLine("SetMtu: " + settings.SetMtu(args[1], int.Parse(args[2])));
			Console.WriteLine("MTU: " + settings.GetMTU(args[1]));
			return 0;
		}

		static int Wlan(string[] args)
		{
			// A name that isn't a member is taken as OPEN or NONE, as CreateZCProfile takes an unknown value.
			Enum.TryParse(args[3], true, out WLANAuthMode auth);
			Enum.TryParse(args[4], true, out WLANDataEncr encryption);
			// args[5] is the key and args[6] the key index. The trailing false, 0, 0 are fixed.
			// The tests show a profile that isn't applied gives false.
			Console.WriteLine("profile applied: " + ZeroConfigSettings.CreateZCProfile(args[1], args[2], auth, encryption,
				args[5], int.Parse(args[6]), false, 0, 0));
			// The tests show this follows the last profile: false until one has been applied.
			Console.WriteLine("WLAN settings: " + ZeroConfigSettings.setWLANSetting());
			return 0;
		}

		static int Service(string[] args)
		{
			Console.WriteLine(args[1] + " exists: " + ZeroConfigSettings.ServiceExists(args[1]));
			if (args.Length > 2)
			{
				// Any third argument other than "start" stops the service.
				if (args[2] == "start")
					ZeroConfigSettings.StartService(args[1]);
				else
					ZeroConfigSettings.StopService(args[1]);
				try
				{
					// Reading Status throws InvalidOperationException for a service that isn't
					// registered, which is caught below.
					Console.WriteLine(args[1] + " is " + new ServiceController { ServiceName = args[1] }.Status);
				}
				catch (InvalidOperationException e)
				{
					Console.WriteLine(e.Message);
				}
			}
			return 0;
		}

		static int Adapters()
		{
			int size = 0;
			// The first call passes no buffer and only fills in size with the bytes needed. The
			// second call fills the buffer allocated to that size.
			Win32Lib.GetAdaptersInfo(IntPtr.Zero, ref size);
			IntPtr buffer = Win32Lib.AllocateMemory((uint)size);
			int result = Win32Lib.GetAdaptersInfo(buffer, ref size);
			// When the second call fails, the loop starts at zero and prints nothing. Otherwise it
			// follows each record's Next until it reaches zero.
			for (IntPtr record = result == 0 ? buffer : IntPtr.Zero; record != IntPtr.Zero; )
			{
				IP_ADAPTER_INFO adapter = new IP_ADAPTER_INFO(record);
				Console.WriteLine(adapter.AdapterName + " (" + adapter.Description + "), MAC " +
					BitConverter.ToString(adapter.Address, 0, (int)adapter.AddressLength) + ", index " + adapter.Index + ": " +
					adapter.IpAddressList.IPAddress.String + " mask " + adapter.IpAddressList.IPMask.String);
				record = adapter.Next;
			}
			// The records and their Next links point into this buffer, so it is freed only after
			// the walk.
			Win32Lib.DeallocateMemory(buffer);
			if (result != 0)
				Console.WriteLine("GetAdaptersInfo failed: " + result);
			return result == 0 ? 0 : 1;
		}
	}
}
