/*
 * Drives SerialPort against ports that send back what is written to them. Open, Monitor and
 * WaitFor are shared helpers. Monitor gathers every reported event mask into a blocking
 * collection. WaitFor takes from that collection until a mask with the wanted bit arrives. Each
 * test then checks the echoed data, the modem-line state or how Open fails.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace CyreZo.Tests
{
	// Each test has a port of its own: the stand-in's ports are shared by the whole process.
	public class SerialPortTests
	{
		/// <summary>
		/// Opens at 9600 baud with a 512 queue. A test that fails here throws ApplicationException.
		/// </summary>
		static SerialPort Open(string portName)
		{
			SerialPort port = new SerialPort();
			port.Open(portName, 9600, 512);
			return port;
		}

		static EventMasks WaitFor(BlockingCollection<EventMasks> events, EventMasks wanted)
		{
			EventMasks mask;
			// Masks without the wanted bit are discarded. None is returned only after 5 s pass
			// with no event, which the asserts treat as a failure.
			while (events.TryTake(out mask, 5000))
				if ((mask & wanted) != 0)
					return mask;
			return EventMasks.None;
		}

		static BlockingCollection<EventMasks> Monitor(SerialPort port)
		{
			BlockingCollection<EventMasks> events = new BlockingCollection<EventMasks>();
			// The handler is attached before monitoring starts, so no early event is lost.
			port.CommEventOccurred += mask => events.Add(mask);
			port.EnableMonitorEvents();
			return events;
		}

		[Fact]
		public void WrittenTextComesBackThroughCommEventOccurred()
		{
			using (SerialPort port = Open("COM11"))
			{
				BlockingCollection<EventMasks> events = Monitor(port);
				port.Write("AT+GMI");
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.RxChar));
				Assert.Equal("AT+GMI", port.BufferString);
			}
		}

		[Fact]
		public void AByteHeldBackByReadBufferLimitComesWithTheNextArrival()
		{
			using (SerialPort port = Open("COM19"))
			{
				BlockingCollection<EventMasks> events = Monitor(port);
				port.Write("x");
				// 800 ms separates the two writes so that "x" arrives alone and is held back. It
				// must then come with "y", giving "xy".
				Thread.Sleep(800);
				port.Write("y");
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.RxChar));
				Assert.Equal("xy", port.BufferString);
				port.Write("again");
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.RxChar));
				// BufferString holds only the latest read, so "xy" is replaced by "again".
				Assert.Equal("again", port.BufferString);
			}
		}

		[Fact]
		public void ReadReturnsWaitingBytesAndZeroOnceTheTimeoutHasPassed()
		{
			// A name with the \\.\ prefix opens like a plain name.
			using (SerialPort port = Open(@"\\.\COM12"))
			{
				port.Timeout = 200;
				port.Write("hello");
				// Read(2) takes 2 of the 5 waiting bytes. Read(0) then takes the remaining 3.
				Assert.Equal(2, port.Read(2));
				Assert.Equal("he", port.BufferString);
				Assert.Equal(3, port.Read(0));
				// Only the first 3 characters are compared, because the buffer may be longer than
				// the bytes read.
				Assert.Equal("llo", port.BufferString.Substring(0, 3));
				DateTime started = DateTime.UtcNow;
				Assert.Equal(0, port.Read(0));
				// With nothing waiting, Read returns 0 after about the 200 ms timeout. The check
				// allows 150 ms for clock slack.
				Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(150));
			}
		}

		[Fact]
		public void TwoReadsAtOnceLoseNoByte()
		{
			using (SerialPort port = Open("COM20"))
			{
				port.Timeout = 2000;
				int[] counts = new int[2];
				// Both reads block before any data arrives. The second starts 300 ms after the
				// first, and both are waiting before the write.
				Thread first = new Thread(() => counts[0] = port.Read(0));
				Thread second = new Thread(() => counts[1] = port.Read(0));
				first.Start();
				Thread.Sleep(300);
				second.Start();
				Thread.Sleep(300);
				// The bytes arrive as from the line, outside the lock that Write shares with Read.
				IntPtr handle = (IntPtr)typeof(SerialPort).GetField("portHandle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
				OVERLAPPED written = new OVERLAPPED();
				int count = 0;
				Win32Lib.WriteFile(handle, Encoding.ASCII.GetBytes("hello"), 5, ref count, ref written);
				first.Join();
				second.Join();
				// How the 5 bytes are split between the two readers is not fixed, but together
				// they must get all of them.
				Assert.Equal(5, counts[0] + counts[1]);
			}
		}

		[Fact]
		public void RtsAndDtrShowInModemStatusAndRaiseTheirEvents()
		{
			using (SerialPort port = Open("COM13"))
			{
				BlockingCollection<EventMasks> events = Monitor(port);
				// Neither CTS nor DSR is set before RTS or DTR is raised.
				Assert.False(port.CheckLineStatus(PortStatusFlags.SetClearToSend | PortStatusFlags.SetDataSetReady));
				port.RequestToSend = true;
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.ClearToSend));
				Assert.Equal(PortStatusFlags.SetClearToSend, port.ModemStatus);
				port.DataTerminalReady = true;
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.DataSetReady));
				// Raising DTR also sets carrier detect.
				Assert.True(port.CheckLineStatus(PortStatusFlags.SetCarrierDetect));
				port.RequestToSend = false;
				// Dropping RTS clears only CTS. DSR and carrier detect stay set.
				Assert.Equal(PortStatusFlags.SetDataSetReady | PortStatusFlags.SetCarrierDetect, port.ModemStatus);
			}
		}

		[Fact]
		public void ABreakIsReported()
		{
			using (SerialPort port = Open("COM14"))
			{
				BlockingCollection<EventMasks> events = Monitor(port);
				port.SetBreak();
				port.ClearBreak();
				Assert.NotEqual(EventMasks.None, WaitFor(events, EventMasks.Break));
			}
		}

		[Fact]
		public void PurgeReadBufferDropsWaitingBytes()
		{
			using (SerialPort port = Open("COM15"))
			{
				port.Timeout = 100;
				port.Write("stale");
				port.PurgeReadBuffer();
				// The purge removes "stale", so after the 100 ms timeout Read returns 0.
				Assert.Equal(0, port.Read(0));
			}
		}

		[Fact]
		public void PortAvailableOnlyForAPort()
		{
			Assert.True(SerialPort.PortAvailable("COM16"));
			Assert.False(SerialPort.PortAvailable("LPT1"));
		}

		[Fact]
		public void OpenOfAMissingOrAnOpenPortThrows()
		{
			// LPT1 is refused. A second open of COM17 fails while the first is still open.
			Assert.Throws<ApplicationException>(() => Open("LPT1"));
			SerialPort port = new SerialPort();
			using (Open("COM17"))
				Assert.Throws<ApplicationException>(() => port.Open("COM17", 9600, 512));
			// A port that fails to open is let go and can be opened again; SetupComm refuses an empty queue.
			Assert.Throws<ApplicationException>(() => port.Open("COM17", 9600, 0));
			// Both a new instance and the instance whose opens failed can then open COM17, and the
			// echo below confirms the port works.
			Open("COM17").Dispose();
			port.Open("COM17", 9600, 512);
			port.Write("ok");
			Assert.Equal(2, port.Read(0));
			port.Dispose();
		}
	}
}
