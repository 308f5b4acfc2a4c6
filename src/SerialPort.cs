/*
 * Drives a serial device through Win32 overlapped I/O behind a disposable object. Open stores the
 * speed and buffer size, then open gets an exclusive handle, clears errors, purges both buffers,
 * applies 8N1 settings, sizes the driver queues and applies timeouts. Write and Read each hold the
 * portAccess lock and build a fresh event-backed OVERLAPPED per call. An optional background
 * thread waits for line events, reads queued bytes, hands them on in the shared portBuffer and passes each
 * event mask to subscribers asynchronously. Close, Dispose and the finalizer stop that thread
 * before releasing the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using PelreRexBugHandler;

namespace CyreZo
{
	
	public class SerialPort : IDisposable
	{
		#region 'variable declaration

		/// <summary>
		/// Used both as the driver input and output queue size in SetupComm and as the byte count
		/// Read asks for when it is given 0.
		/// </summary>
		uint bufferSize;
		int baudRate;
		/// <summary>
		/// Milliseconds; becomes ReadTotalTimeoutConstant and also bounds the wait for a pending
		/// read.
		/// </summary>
		uint timeoutPeriod;
		/// <summary>
		/// Byte threshold the monitor thread compares against before raising a received-data event;
		/// defaults to 2.
		/// </summary>
		int tempBufferLimit;
		System.Threading.Thread thrdEvents;
		/// <summary>
		/// stateOfEvents lives for the whole monitor loop and its hEvent is what
		/// DisableMonitorEvents signals; stateOfWrite and stateOfRead are rebuilt on every call.
		/// </summary>
		OVERLAPPED stateOfEvents, stateOfWrite, stateOfRead;
		/// <summary>
		/// Read and write lock this same object, so a read and a write on this instance never run
		/// at the same time; the monitor thread takes it to replace portBuffer.
		/// </summary>
		object portAccess;

		#endregion

		#region Port member initialized callback delegate
		/// <summary>
		/// EnableMonitorEvents blocks on this until the monitor thread sets it; open resets it.
		/// </summary>
		System.Threading.ManualResetEvent threadStartedEvent;
		#endregion

		#region Port event delegate property definition

		/// <summary>
		/// Backing multicast delegate for CommEventOccurred; the Synchronized accessors lock on
		/// this instance while adding or removing.
		/// </summary>
		CommEventDelegate   commEventHandler;

		/// 
		/// Event declaration, fires the 
		/// user-defined CommEvent callback
		/// delegate
		/// 
		public event CommEventDelegate CommEventOccurred
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { commEventHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { commEventHandler -= value; }
		}

		#endregion

		#region Constructor and Destructor

		///

		/// Initializes	members	to default	values
		/// 
		public	SerialPort()
		{
			// IntPtr.Zero marks the port closed; every operation checks for a positive handle
			// first.
			portHandle = IntPtr.Zero;
			tempBufferLimit =		2;																		
			bufferSize =	512;		//	set default	buffer size	to 512 
			baudRate =	9600;		//	set default	rate to 9600 
			timeoutPeriod = 100;		//	prolonging	timeout	
			thrdEvents = null;
			portAccess = new object();

			threadStartedEvent = new System.Threading.ManualResetEvent(false);
		}

		///


		/// Ensures	release of resources	and	a	clean finalized	state	for the
		/// 
		/// object when user has	dereferenced object.

		~SerialPort()
		{
			// Runs cleanup only when Dispose has not already done it, since a completed Dispose
			// suppresses finalization.
			if(isDisposed		==		false)
			{
				if (monitorPortEvents) DisableMonitorEvents();
				Close();
				this.threadStartedEvent.Close();
				this.threadStartedEvent = null;
			}
		}

		#endregion

		#region Property definitions

		
	
		/// <summary>
		/// Represents the	name of the currently opened port.
		/// </summary>
		public string PortName
		{
			get
			{
				return portName;
			}
		}

		/// <summary>
		/// Represents the	baud rate that is	currently used by
		/// the serial port.
		/// </summary>
		public int BaudRate
		{
			get
			{
				return baudRate;
			}
		}

		/// <summary>
		/// Represents the	size of	the	buffers	of the	serial port.
		/// </summary>
		public uint BufferSize
		{
			get
			{
				return bufferSize;
			}
		}

		/// <summary>
		/// Returns	true	if the	serial port	is	currently open.
		/// </summary>
		private bool IsOpen
		{
			get
			{
				// Both IntPtr.Zero and the failure value -1 count as closed.
				return (int)portHandle > 0;
			}
		}

		/// <summary>
		/// Used	to retrieve	or	set	the	timeout	of the	port.
		/// A value of 0 selects a timeout of 500 ms.
		/// </summary>
		public uint Timeout
		{
			get
			{
				return timeoutPeriod;
			}
			set
			{
				// A 0 becomes 500 ms, any other value is kept; setTimeouts pushes it to the driver
				// at once only if the port is open, otherwise open applies it later.
				value = (value		==	0		?	500 :	value);
				timeoutPeriod = value;
				setTimeouts();
			}
		}

		/// 
		/// Holds	the	current	buffer of port
		/// 
		public byte[] BufferStream
		{
			get
			{
				// Returns the live array, which the monitor thread replaces and Read fills, so its
				// contents can change after the caller gets it.
				return this.portBuffer;
			}
		}

		/// 
		/// Gets the	current	contents	of the	port	buffer
		/// as a	string object.
		/// 
		public string BufferString
		{
			get
			{
				// Stays empty while portBuffer is still null, which is the case before the monitor
				// thread first runs.
				string  newString			=		"";
				try
				{
					if(this.portBuffer != null)
						newString = System.Text.Encoding.ASCII.GetString(this.portBuffer);
				}
				catch (System.Exception e)
				{ 
					BugsHandler.Instance.Log(e, "CyreZo");
				}
				finally
				{
				}
				return newString;																																																	
			}
		}

		/// 
		/// Sets	the	current	state	of RTS line
		/// 
		 
		public bool RequestToSend
		{
			set
			{
				// Does nothing while the port is closed.
				if((int)portHandle > 0)
				{
					if(value)
						Win32Lib.EscapeCommFunction(portHandle, (int)PortLineFlags.SetRTS);
					else
						Win32Lib.EscapeCommFunction(portHandle, (int)PortLineFlags.ClearRTS);
				}
			}
		}

		/// 
		/// Sets	the	current	state	of the	DTR	line
		/// 
		 

		public bool DataTerminalReady
		{
			set
			{
				if((int)portHandle >	0)
				{
					if(value)
						Win32Lib.EscapeCommFunction(portHandle, (int)PortLineFlags.SetDTR);
					else
						Win32Lib.EscapeCommFunction(portHandle, (int)PortLineFlags.ClearDTR);
				}
			}
		}

		/// 
		/// returns the port line status via bit patterns.
		/// 
		
		public PortStatusFlags ModemStatus
		{
			get
			{
				int  bits	=	0;

				// If the call fails, bits stays 0, so no line reads as active.
				Win32Lib.GetCommModemStatus(portHandle, ref bits);

				return (PortStatusFlags)bits;
			}
		}

		///


		/// Returns the current state of the line provided
		/// a line byte string is passed in.
		/// 
		 

		public bool CheckLineStatus(PortStatusFlags status)
		{
			// True when any of the given flags is set; for example, status CTS|DSR with only DSR
			// active gives true.
			return Convert.ToBoolean(this.ModemStatus	&	 status);
		}

		/// 
		/// Get or	set the	Iteration our loop will go through attempting to receive serial port data.
		/// 
		 

		public int	ReadBufferLimit
		{
			get
			{
				return tempBufferLimit;
			}
			set
			{
				// A limit of 0 or less makes every successful monitor read raise the event at
				// once, since the count starts at 0.
				tempBufferLimit	=	value;
			}
		}

		#endregion	
	
		#region public	static void	PortAvailable(	string newPortName )
		/// 
		/// In this function we are going to check if the port your serial device is going to bind on exists.  This function will return false if the port is invalid.
		/// 
		/// <returns>Returns true | false if the PortName is valid or not.</returns>
		///
		/// 
		/// The return of GetDefaultCommConfig is validated and returned as a Bool value.
		/// 
		public static bool PortAvailable(string newPortName)
		{
			bool		commAvailable  =	false;
			
			COMMCONFIG Cfg;
			Cfg =	new COMMCONFIG();
			// The size must be filled in before the call; the same field is passed as the in/out
			// size argument.
			Cfg.dwSize = (uint)Marshal.SizeOf(Cfg);
			// A nonzero result means the named port exists; the port does not need to be open.
			commAvailable	=	Convert.ToBoolean(Win32Lib.GetDefaultCommConfig( newPortName, ref Cfg, ref Cfg.dwSize ));

			return commAvailable;
		}
		#endregion

		#region public	void SetBreak()

		/// 
		/// This	method	suspends character
		/// transmission and	places	the	transmission line
		/// in a	break	state until
		/// the	ClearBreak(	)	method	is
		/// called (or	 DTR is
		/// 
		/// cycled).
		/// 

		
		public void SetBreak()
		{
			if ((int)portHandle > 0)
			{
				// A zero result is a failure and is turned into a Win32Exception; a closed port is
				// silently ignored.
				if (Win32Lib.SetCommBreak(portHandle) == 0)
				{
					throw	new
					System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),"Unable to set commbreak.");
				}
			}
		}

		#endregion	
	
		#region public	void ClearBreak()

		/// 
		/// This	method	cancels	a	break	state
		/// and	enables	 transmissions.
		/// 

		
		public void ClearBreak()
		{
			if ((int)portHandle	>	0)
			{
				if (Win32Lib.ClearCommBreak(portHandle)	==	0)
				{
					throw	new
					System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Unable to clear commbreak.");
				}	
			}
		}

		#endregion	
	
		#region public	void EnableMonitorEvents()

		/// 
		/// Adds	an	Eventmask for the	following	MonitorEvents
		/// 
		///	- RXchar,	Character	received								
		/// - RXFlag,	Received end-of-character	is	received
		/// - CTS,	Clear to Send	is	changed						
		/// - DSR,	DataSet	Ready changed
		/// - CD,	Corrier	Detect changed
		/// - Break, receiving	Break	signal
		/// - Error,	Line status	erro	occurred
		/// - Ring, Ring indicator	pulse	was	detected
		///	
		/// Fires	up the CommEvent	delegate.					
		/// 


		
		public void EnableMonitorEvents()
		{
			if ((int)portHandle	>	0)
			{
				try{
					// A second call while the thread exists does nothing.
					if(this.thrdEvents == null)
					{
						// Set before the thread starts so its loop condition is already true on
						// entry.
						this.monitorPortEvents	=	true;								//	one	condition for the	thread	start
						this.thrdEvents	=	new System.Threading.Thread(new System.Threading.ThreadStart(monitorEventsThread));
						// A background thread does not keep the process alive on exit.
						this.thrdEvents.IsBackground =	true;

						this.thrdEvents.Start();								//	thread	fires
						// The thread sets this as its first step, before creating its own event
						// handle, so this returns before monitoring is fully set up.
						this.threadStartedEvent.WaitOne();				//	wait	for	thread to	startup					
					}

				}
				catch(System.Exception	e)
				{
					throw	new
				System.ApplicationException("Unable to enable monitoring events.",	e);
				}
			}
		}
		public void DisableMonitorEvents()
		{
			// Does nothing if monitoring was never enabled.
			if(this.monitorPortEvents)				
			{
				try
				{			
					// Cleared first so the loop stops at its next check.
					this.monitorPortEvents =	false;												//	this particular condition	would	end	the	thread

					// Signalling the event wakes the thread's infinite wait so it can see the
					// cleared flag.
					if((int)this.stateOfEvents.hEvent != 0)
						Win32Lib.SetEvent(this.stateOfEvents.hEvent);

					if(this.thrdEvents	!=	null)
					{
						// Abort raises ThreadAbortException in the thread; Join then waits up to 5
						// seconds for it to end.
						this.thrdEvents.Abort();
						this.thrdEvents.Join(5000);
					}
				}
				catch(System.Exception	e)
				{
					throw	new
				System.ApplicationException("Unable to disable monitoring events.",	e);
				}
				finally
				{
					// Always cleared, so a later EnableMonitorEvents creates a fresh thread.
					this.thrdEvents =	null;
				}
			}
		}
		#endregion	
	
		#region public	void PurgeReadBuffer() 
		
		/// 
		/// Flush	read buffer	that	has	stored	old	data that	had not	been processed
		/// 

		public void PurgeReadBuffer() 
		{																			
			if ((int)portHandle > 0)
				Win32Lib.PurgeComm(portHandle, SerialPortConstants.PURGE_RXCLEAR);
		}																														
	
		#endregion	
	
		#region public	void PurgeBuffer(	int	purgeFlag	)

		/// 
		/// Exposes the	Win32Lib.PurgeComm	function	to help flush	buffers
		/// 


		public void PurgeBuffer(PurgeFlags purgeFlag)
		{
			if ((int)portHandle > 0)
				Win32Lib.PurgeComm(portHandle, (int)purgeFlag);
		}

		#endregion
	
		#region public	void Open( string	newPortName, int BaudRate, uint BufferSize )

		///					
		/// Opens a device for communcation			
		/// 				
		/// Throws ApplicationException	pertaining to Win32 exception					
		/// 				
		/// 3.14 - Modified	the	signature	of the	Open method.					
		/// 				
		/// 3.14	Changed	IP method	call to	Open			
		/// 3.14	Changed	third parameter	to a UInt value
		 

				
		public	void Open(string newPortName, int	BaudRate,	uint BufferSize)
		{						
			// Stored before open so the settings string and SetupComm use them; they stay stored
			// even if open fails.
			this.baudRate = BaudRate;

			this.bufferSize = BufferSize;
			open(newPortName);								
		}																																																															

		#endregion	
	
		#region public	void Close()

		///

		/// Closes handle associated with port and resets open flag.
		/// 
		

		
		public void Close()
		{
			if ((int)portHandle >	0)
			{
				// Monitoring stops before the handle closes so the thread is not left waiting on a
				// closed handle.
				if (this.monitorPortEvents)				DisableMonitorEvents();

				bool statusCHandle = Convert.ToBoolean(Win32Lib.CloseHandle(portHandle));

				// Zeroed even when CloseHandle failed, so the object already reads as closed when
				// the exception is thrown.
				this.portHandle =	IntPtr.Zero;

				if (statusCHandle ==	false)
				{
					throw			new
					System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Unable to close handle of port.");				
				}
			}																																												
		}																																																																												

		#endregion	
	
		#region public	void Write( string	stringToWrite	)

		/// 
		/// Invokes	the	write	method	with	a string	rather	than	a	byte	as	parameter
		/// 				

		
		public void Write(string	stringToWrite)
		{
			//encode string to be sent
			byte[] bytesToWrite	=			System.Text.Encoding.ASCII.GetBytes(stringToWrite);
			// ASCII encoding sends '?' for any character outside 0 to 127.
			this.write(bytesToWrite);	
		}																														

		#endregion
	
		#region public	int	Read(uint bytesToRead)

		///					
		/// Used to retrieve	the	current	bytes	in the	port buffer				
		/// 				
		/// 3.13 - Improved	the	buffer routine so	read is	gaurenteed	to exit			
		/// 				
		/// 3.13 - Returns	byte count read	from the	device			
		/// 				
		public int Read(uint bytesToRead)																													
		{
			// Every failure path, and a timeout that took nothing, leaves this at 0, so a 0 return
			// means no data, a timeout or an error.
			int	bytesRead		=	0;																								
			// Monitor.Enter with ref lockTaken lets the finally block release the lock only if it
			// was taken.
			bool lockTaken = false;
			
			try
			{
				System.Threading.Monitor.Enter(this.portAccess, ref lockTaken);

				if (bytesToRead == 0)			bytesToRead	=	this.bufferSize;

				// A fresh OVERLAPPED per call, so no offset or event from a previous read is
				// reused.
				this.stateOfRead = new	OVERLAPPED();

				if((int)portHandle > 0)																																							
				{
					// Manual-reset, initially non-signalled, unnamed event that the driver signals
					// when the overlapped read finishes.
					this.stateOfRead.hEvent	=	Win32Lib.CreateEvent(IntPtr.Zero, Convert.ToInt32(true), Convert.ToInt32(false), null);
					
					if ((int)stateOfRead.hEvent	>	0)
					{
						// Reads into the shared portBuffer, sized here for this read; the monitor
						// thread resizes it for its own reads.
						this.portBuffer = new byte[bytesToRead];
						if (Win32Lib.ReadFile(portHandle, this.portBuffer, bytesToRead, ref bytesRead, ref this.stateOfRead) == 0)
						{
							// ERROR_IO_PENDING means the read was queued, not that it failed.
							if (Marshal.GetLastWin32Error() == SerialPortConstants.ERROR_IO_PENDING)
							{
								// Waits at most timeoutPeriod ms; for example with Timeout 100 and
								// no data within 100 ms, the call returns 0.
								switch (Win32Lib.WaitForSingleObject(this.stateOfRead.hEvent, timeoutPeriod))
								{
									case SerialPortConstants.WAIT_OBJECT_0:
										// The event is already signalled here, so fetching the
										// result with bWait 0 does not block.
										if (Win32Lib.GetOverlappedResult(portHandle, ref this.stateOfRead, ref bytesRead, 0) == 0) bytesRead	=	0;																		
										break;
									case SerialPortConstants.WAIT_TIMEOUT:
										bytesRead	= 0;																																											
										// Cancelled and waited for, so the read ends before its event is
										// closed; what it took by then is counted.
										Win32Lib.CancelIo(portHandle);
										Win32Lib.GetOverlappedResult(portHandle, ref this.stateOfRead, ref bytesRead, 1);
										break;
									default:
										bytesRead	=	0;																																															
										break;
								}
							}
							else
							{
								throw														
								new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Error in readfile().");
							}
						}
						else
						{
							throw
							new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Error in createvent().");
						}
					}																																																															
					else
					{
						throw
						new
						System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Error in createevent().");
						
					}																																																														

				}
			}
			catch	(System.Exception e)
			{
				// Exceptions are logged and not rethrown; the caller sees only the 0 count.
				BugsHandler.Instance.Log(e, "CyreZo");
			}
			finally
			{			
				// Runs on every path so the per-call event handle is released.
				Win32Lib.CloseHandle(this.stateOfRead.hEvent);
				if (lockTaken)
					System.Threading.Monitor.Exit(this.portAccess);
							
			}											

			return bytesRead;								
		}																																																																												

		#endregion	
	
		#region	public void Dispose()

		/// 
		///	Releases resources for the	SerialPort instance.					
		/// 



				
		public	void	Dispose()		
		{
			// A second call, or a call on a closed port, does nothing and leaves isDisposed false,
			// so the finalizer still runs later.
			if(isDisposed == false && (int)portHandle > 0)					
			{
				try
				{																										
					Close();
				}
				catch	(System.Exception	e)
				{
					throw	new
					System.ApplicationException("Unable to dispose serialport.",	e);
				}
				finally
				{
					// Set even if Close throws, so the finalizer does not try again.
					this.isDisposed	=	true;																							
					GC.SuppressFinalize(this);
					
				}
			}								
		}														

		#endregion

		/// <summary>
		/// Handle from CreateFile; positive while open.
		/// </summary>
		private IntPtr	portHandle;
		private byte[] portBuffer;
		private string portName;

		private bool isDisposed;
		/// <summary>
		/// Loop condition of the monitor thread; EnableMonitorEvents sets it and
		/// DisableMonitorEvents clears it.
		/// </summary>
		private bool monitorPortEvents;

		#region 'Port Write member function definition
	
		///	


		/// Port Write	method writes a	stream of	byte to	the	port hardware			
		/// 				
		/// 3.13 - pulled out some old code;	added wait exit			
		/// 								
		/// 3,13 - fixed a reuse of the	OVERLAPPED member			

		
		private	void write(byte[] bytesToWrite)
		{
			if ((int)this.portHandle > 0)
			{
				int	result =	0;
				int	bytesWritten = 0;	
				try
				{
					System.Threading.Monitor.Enter(this.portAccess);			//	enter	critical	region.

					// A fresh OVERLAPPED per call, so no state from a previous write is reused.
					this.stateOfWrite	= new OVERLAPPED();			

					this.stateOfWrite.hEvent				=	Win32Lib.CreateEvent(IntPtr.Zero, Convert.ToInt32(true), Convert.ToInt32(false), null);

					if (((int)this.stateOfWrite.hEvent)	>	0)
					{
						// A nonzero result means the write finished at once, and the byte count is
						// not checked further.
						result				=	Win32Lib.WriteFile(this.portHandle, bytesToWrite, bytesToWrite.Length,	ref bytesWritten,	ref this.stateOfWrite);						


						if (result	== 0)
						{

							// Any error other than pending is a real failure.
							if (Marshal.GetLastWin32Error()	!= SerialPortConstants.ERROR_IO_PENDING)	
							{
								throw	new System.ComponentModel.Win32Exception(
									Marshal.GetLastWin32Error(), "Error in writefile().");																				
							}

							//	else	block	again	and	find	out	about	what	exatcly	the	result is.

							bytesWritten = 0;

							int	rObject	= 
								Win32Lib.GetOverlappedResult(	this.portHandle, ref this.stateOfWrite	,
								ref	 bytesWritten, 1	);		//	block until the operation completes
							if(rObject	==	0)
							{
								throw			new System.ComponentModel.Win32Exception(
									Marshal.GetLastWin32Error(),	"Error in getoverlappedresult().");
							}


							// For example, writing "ABC" (3 bytes) that finishes with 2 bytes
							// written throws here and is then logged.
							if (bytesWritten != bytesToWrite.Length)
							{
								throw			new System.ApplicationException("Incomplete write operation.");
							}
						}
					}
				}
				catch	(System.Exception e)
				{
					// Errors are logged and not rethrown, so the caller gets no failure signal.
					BugsHandler.Instance.Log(e, "CyreZo");
				}
				finally
				{
					Win32Lib.CloseHandle(this.stateOfWrite.hEvent);																																																					
				
					System.Threading.Monitor.Exit(this.portAccess);

					//	exit	critical	region												
				}
			}																																																															
		}																					
	
		#endregion	
	
		#region 'Port Set Timeout member function definition

		/// 
		/// Applies the port timeouts based on the current timeout period
		/// 				
		/// 

		private void setTimeouts()																															
		{
			if ((int)portHandle	>	0)	
			{
				COMMTIMEOUTS portTimeouts;

				// With interval and multiplier at 0, a read ends when the requested bytes arrive
				// or when timeoutPeriod ms pass in total.
				portTimeouts.ReadIntervalTimeout =	0;																																
				portTimeouts.ReadTotalTimeoutMultiplier	=	0;														

				portTimeouts.ReadTotalTimeoutConstant	=	this.timeoutPeriod;
				// Write total timeout is 10 ms per byte plus 100 ms; for example, 50 bytes allow
				// 600 ms.
				portTimeouts.WriteTotalTimeoutMultiplier	=	10;
				portTimeouts.WriteTotalTimeoutConstant	=	100;
				Win32Lib.SetCommTimeouts(this.portHandle,	ref portTimeouts);	
			}																																																																										
		}		

		#endregion

		#region 'Monitor Event processing thread function'

		private void monitorEventsThread()															
		{

			try
			{
				// Signalled first so EnableMonitorEvents can return without waiting for the setup
				// below.
				this.threadStartedEvent.Set();
							
				this.stateOfEvents.hEvent =	Win32Lib.CreateEvent(IntPtr.Zero, Convert.ToInt32(true),	Convert.ToInt32(false), null);		//	create	event.

				if(this.stateOfEvents.hEvent == IntPtr.Zero )					
				{
					throw						new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),"Unable to create event.");
				}

				// Watches received characters, the event character, CTS, DSR, carrier detect,
				// break, line errors and ring.
				EventMasks eventMask = EventMasks.RxChar | EventMasks.RXFlag | EventMasks.ClearToSend | EventMasks.DataSetReady | 
					EventMasks.CarrierDetect | EventMasks.Break | EventMasks.StatusError |	EventMasks.Ring;	


				Win32Lib.SetCommMask(portHandle, (int)eventMask);									



				int eventsOccurred;
				int bytesRead;
				int tempBufferSize;																			
				byte[] readBuffer;

				COMSTAT commStat;
				OVERLAPPED stateOfRead;
				int retValue;

				System.Collections.ArrayList	tempBuffer =	new	System.Collections.ArrayList();																							

				// One-byte placeholder so portBuffer is never null once the thread runs.
				this.portBuffer = new byte[1];

				
				while(	this.monitorPortEvents	)																	
				{																																																																							
					// Pauses 250 ms on each pass before waiting again.
					System.Threading.Thread.Sleep(250);																																																		

					// eventMask is overwritten with the events that occurred; the watched set
					// stays the one given to SetCommMask.
					Win32Lib.WaitCommEvent(portHandle, ref eventMask, ref this.stateOfEvents);				//	initiate	wait

					// Waits with no timeout; only a port event or DisableMonitorEvents' SetEvent
					// wakes it.
					retValue = Win32Lib.WaitForSingleObject(this.stateOfEvents.hEvent,	SerialPortConstants.INFINITE);	//	wait for pending ops			
				

					if(retValue == SerialPortConstants.WAIT_OBJECT_0)																						
					{																												
						try
						{
							// A wake-up caused by DisableMonitorEvents ends the loop here.
							if(this.monitorPortEvents == false)			//	break	out	of the	thread															
							{
								break;
							}																																																																		
							// Events without the received-character bit go to the else branch.
							if((((int)eventMask &	 (int)EventMasks.RxChar)) > 0)																	
							{																								
								eventsOccurred			=	0;
								commStat			=	new	COMSTAT();
								// Fills cbInQue with the number of bytes waiting and returns line
								// error flags in eventsOccurred; data is read only when there are
								// no errors.
								Win32Lib.ClearCommError(portHandle,	ref eventsOccurred, ref commStat);															

								if(eventsOccurred	==	0)																											
								{
									stateOfRead = new	OVERLAPPED();		
									stateOfRead.hEvent = Win32Lib.CreateEvent(IntPtr.Zero, Convert.ToInt32(true), Convert.ToInt32(false), null);
									bytesRead=0;																							
                                    lock (this.portAccess)									
								    {
										// Sized to exactly the queued count so the read below
										// takes everything waiting; portBuffer changes only when
										// the collected bytes are handed on.
										readBuffer	=	new	byte[commStat.cbInQue];																							
								    }
									// A read that succeeds at once or is pending goes on to be
									// buffered and reported.
									if((retValue = Win32Lib.ReadFile(portHandle, readBuffer, commStat.cbInQue, ref bytesRead,	ref stateOfRead)) > 0 || Marshal.GetLastWin32Error() == SerialPortConstants.ERROR_IO_PENDING)					
									{																																																									
										//		Everything	can	get	back here depending	on how	long you spend	processing the data

										if (retValue == 0)
										{
											retValue	=	Win32Lib.WaitForSingleObject(stateOfRead.hEvent,	this.timeoutPeriod);						

											switch (retValue)
											{										
												case SerialPortConstants.WAIT_OBJECT_0:																														
													if(Win32Lib.GetOverlappedResult(this.portHandle, ref stateOfRead, ref	bytesRead,	0) == 0)			
													{
														bytesRead = 0;					
													}
													break;																																														

												case	SerialPortConstants.WAIT_TIMEOUT:																																				
													bytesRead		=	0;
													// Cancelled and waited for, as in Read.
													Win32Lib.CancelIo(portHandle);
													Win32Lib.GetOverlappedResult(this.portHandle, ref stateOfRead, ref bytesRead, 1);
													break;
														
												default:
													bytesRead		=	0;
													break;
											}
										}

										if (bytesRead	>	0)
										{
											 // The count starts from the bytes held back: with limit
											 // 2, a 1-byte read stays in tempBuffer and fires nothing,
											 // and the next read adds to it, reaches 2 and fires.
											 tempBufferSize = tempBuffer.Count;

											if(tempBufferSize < tempBufferLimit)
											{
                                                lock(this.portAccess)
    											{
													tempBuffer.AddRange(readBuffer);
												}
												tempBufferSize	+=	bytesRead;
											}

											if(tempBufferSize >=	this.tempBufferLimit)
											{
                                                lock(this.portAccess)
												{
													// portBuffer takes all the collected bytes before
													// subscribers are told.
													this.portBuffer = (byte[])tempBuffer.ToArray(typeof(byte));
												}
												// Subscribers receive only the mask and read the
												// data through BufferStream or BufferString.
												this.OnCommEventReceived(eventMask);										
												tempBufferSize	= 0;
												tempBuffer.Clear();
											}
										}																																																																				
									}
									Win32Lib.CloseHandle(stateOfRead.hEvent);
								}
							}
							else			
							{
								// Events other than received characters are forwarded without
								// reading data.
								this.OnCommEventReceived(eventMask);
							}
						}	
						catch (System.Exception e)
						{
							// A failure in one pass is logged and the loop keeps running.
							BugsHandler.Instance.Log(e, "CyreZo");
						}							
					}																			
				}
				// Closed and zeroed on a normal exit, so a later DisableMonitorEvents skips
				// SetEvent.
				Win32Lib.CloseHandle(this.stateOfEvents.hEvent);
				this.stateOfEvents.hEvent =	IntPtr.Zero;
				
			}
			catch (System.Exception e)
			{
				// Setup failures and the ThreadAbortException from Abort end up here and are
				// logged.
				BugsHandler.Instance.Log(e, "CyreZo");
			}																			
		}	

		#endregion	

		#region 'Port Open member definition

		///	


				
		///	Port	Open member function opens	an instance of the	SerialPort class.
				
		/// 	Parameter: string newPortName -	Name of port	to be opened 						
		///	Return:	True if succeeded.								
		/// 							
		/// 	This	method requests	a handle from the	operating	system for	the	port.								
		/// It uses the	already available	information	to	set	appropriate members,	handles	and	states.									
		/// It sets	the	signal	states,	communications	and line	states,	timeouts and other aspects	required	for 						
		/// communications,	by calling appropriate	Win32Lib.dll functions.											
		///							
		/// Throws	ApplicationException in	case of	Win32	errors.	
		/// 				
		/// 3.13 - restructured	code;	Use	of local DCB i	structure			
		/// 								
		///	3.13 - caused	state	of handle to remain	pending			
		/// 				
		/// 3.13 - Got rid of local	COMSTAT	structure instaniation because GetCommError()			
		///								Waits until complete

		private void open(string newPortName)
		{
			// Stored before the handle is created, so PortName shows the requested name even if
			// open fails.
			this.portName = newPortName;

			DCB dcb =	new	DCB();
			int	dwFlags;
			int	errors;	
			COMSTAT	comStat;

			comStat=	new	COMSTAT();
			errors =	0;

			string settings			=	"";

			try
			{
				// Reset so a later EnableMonitorEvents waits for its new thread.
				this.threadStartedEvent.Reset();
				// On an already open port, only the stored name, speed and buffer size change; the
				// device settings are not reapplied.
				if (this.portHandle	==	IntPtr.Zero)
				{
					// Share mode 0 asks for exclusive access; the overlapped flag is required for
					// the OVERLAPPED reads, writes and WaitCommEvent used here.
					this.portHandle = Win32Lib.CreateFile(
						this.portName, SerialPortConstants.GENERIC_READ | SerialPortConstants.GENERIC_WRITE,	0, 0, SerialPortConstants.OPEN_EXISTING,	SerialPortConstants.FILE_FLAG_OVERLAPPED, 0);

					// CreateFile signals failure with -1, which fails this test.
					if( this.portHandle.ToInt32()	>	0 )
					{
						// Each step runs only if the previous one returned nonzero; the matching
						// else throws a Win32Exception, which the catch wraps.
						if( Win32Lib.ClearCommError(this.portHandle, ref	errors, ref	comStat) >	0 )							
						{
							if( Win32Lib.PurgeComm(this.portHandle,
								SerialPortConstants.PURGE_TXCLEAR |	SerialPortConstants.PURGE_RXCLEAR) > 0)
							{					
								if (Win32Lib.GetCommState(portHandle, ref dcb) > 0)			
								{																			
									// For example, baudRate 9600 gives "baud=9600 parity=N data=8
									// stop=1".
									settings	=	"baud=" + baudRate	+ " parity=" + "N"	+ " data=" + 8 +	" stop=" + 1;

									dwFlags				=	Win32Lib.BuildCommDCB(settings, ref	dcb);
									
									dcb.Parity		=	0;			//	no	parity
									// Clearing BitField after BuildCommDCB sets every DCB flag bit
									// to zero before SetCommState applies the structure.
									dcb.BitField	=	0;				//	clear	dcb members															
						
									if (Win32Lib.SetCommState(this.portHandle, ref dcb) >	0 )	
									{
										// Input and output queues are both set to bufferSize.
										if (Win32Lib.SetupComm(this.portHandle, bufferSize, bufferSize) > 0	)
										{
											// Timeouts are applied only after the queues are set
											// up.
											this.setTimeouts();

											// Restarts the monitor thread if the flag is still
											// set.
											if	(this.monitorPortEvents)																					
											{
												this.EnableMonitorEvents();
											}


										}else throw new System.ComponentModel.Win32Exception( Marshal.GetLastWin32Error(),	"Error in setupcomm()." );
									}	else throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Error in setcommstate().");	
								}	else throw new System.ComponentModel.Win32Exception(	Marshal.GetLastWin32Error(),	"Error in getcommstate().");	
							}	else throw new System.ComponentModel.Win32Exception(	Marshal.GetLastWin32Error(),	"Error in purgecomm().");						
						}	else throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Error in clearcommerror().");			
					}																				
					else
					{
						throw			new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),	"Error in createfile().");
					}																								
				}
			}													
			catch	(System.Exception	e)
			{
				// A port that failed to open is released and reads as closed, so Open can try again.
				if ((int)this.portHandle > 0)
					Win32Lib.CloseHandle(this.portHandle);
				this.portHandle = IntPtr.Zero;
				// Every failure, including Win32Exception, surfaces as ApplicationException with
				// the original as InnerException.
				throw
					new System.ApplicationException("Unable to open port.",	e);
			}	
		}
		
		#endregion	
	
		#region protected void OnCommEventReceived( EventMasks mask );

		/// 

		/// CommEvent	callback	delegate that connects	our	port to the	outer world						
		/// 				
		/// 3.12	Changed	CommMask signature to EventMasks		
		/// 				


		protected	void OnCommEventReceived(EventMasks mask)
		{
			try
			{
				// With no subscribers nothing happens.
				if (this.commEventHandler != null)
				{
					// Each subscriber is started with BeginInvoke on a thread-pool thread so the
					// monitor thread does not wait; EndInvoke is never called, so handler
					// exceptions are not seen here.
					foreach(System.Delegate dlegate	in commEventHandler.GetInvocationList())
					{
						((CommEventDelegate)dlegate).BeginInvoke(mask,	null,	null);
					}
				}
			}
			catch	(	System.Exception e)
			{
				BugsHandler.Instance.Log(e, "CyreZo");
			}
		}	

		#endregion
	}
}
