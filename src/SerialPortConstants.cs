/*
 * Holds the Win32 numeric codes that SerialPort passes to or compares against API results:
 * PurgeComm flags, CreateFile access and open flags, overlapped I/O error codes and
 * WaitForSingleObject results. PurgeComm flags are bit values meant to be OR'd; for example, open
 * clears both directions with PURGE_TXCLEAR | PURGE_RXCLEAR, which is 0x000C.
 */
using System;

namespace CyreZo
{
	#region	PortConstants Class

	/// 
	/// Province port constants.
	/// 

		

	public class SerialPortConstants
	{
		//Win32API Flags for PurgeFlags property
		
		/// <summary>
		/// Flag passed to Win32Lib.PurgeComm(PURGE_TXABORT) method. Kills all pending overlapped transmissions
		/// </summary>
		public const		int	PURGE_TXABORT	=	0x0001;

		/// <summary>
		/// Flag passed to Win32Lib.PurgeComm(PURGE_RXABORT) method. Kills all pending overlapped data retrieval operations.
		/// </summary>
		public const		int	PURGE_RXABORT	=	0x0002;

		/// <summary>
		/// Flag passed to Win32Lib.PurgeComm(PURGE_TXCLEAR) method. Clears the transmit buffers in hardware and driver
		/// </summary>
		public const		int	PURGE_TXCLEAR	=	0x0004;

		/// <summary>
		/// Flag passed to Win32Lib.PurgeComm(PURGE_RXCLEAR) method. Clears the receive buffers in hardware and driver.
		/// </summary>
		public const		int	PURGE_RXCLEAR	=	0x0008;



		//Win32API Flags for CreateFile function and others

		/// <summary>
		/// CreateFile	Flags - Request GENERIC	READ	access.	
		/// </summary>
		public const		uint	GENERIC_READ	=	0x80000000;

		/// <summary>
		/// CreateFile	Flags - Request GENERIC	WRITE	access.	
		/// </summary>
		public const		uint	GENERIC_WRITE	=	0x40000000;

		/// <summary>
		/// CreateFile	Flags - Constant value of	Win32API's	INFINITE.
		/// </summary>
		public const		uint	INFINITE	=	0xFFFFFFFF;

		/// <summary>
		/// CreateFile	Flags - Fail	the	CreateFile	call if the	named port does	not	exist	
		/// </summary>
		public const		int	OPEN_EXISTING	=	3;

		/// <summary>
		/// CreateFile	Flags - Invalid handle value
		/// </summary>
		public const		int	INVALID_HANDLE_VALUE	=	-1;	

		/// <summary>
		/// CreateFile	Flags - Defines default send and receive	buffer to 1024 bytes	respectively.
		/// </summary>
		public const		int	IO_BUFFER_SIZE =	1024;		//	default I/O	buffer setting

		/// <summary>
		/// CreateFile	Flags - Defines overlapped i/o
		/// </summary>
		public const		int	FILE_FLAG_OVERLAPPED	= 0x40000000;

		/// <summary>
		/// CreateFile	Flags - 
		/// IO Error code to	set state	of handle pending	
		/// </summary>
		public const		int	ERROR_IO_PENDING	=	997;	//	set state	of	handle	to pending

		/// <summary>
		/// Win32 code reported when an overlapped operation is still running and its result was
		/// asked for without waiting.
		/// </summary>
		public const		int	ERROR_IO_INCOMPLETE	= 996;

		/// <summary>
		/// CreateFile	Flags - Constant to indicate that	the	state	of the	named	object	is	signaled.
		/// </summary>
		public const		int	WAIT_OBJECT_0	=	0;

		/// <summary>
		/// CreateFile	Flags - Constant to indicate that	timeout	has	occured	on waiting for	an	object
		/// </summary>
		public const		int	WAIT_TIMEOUT	=	0x00000102;		//	258	while waiting
	}
	#endregion
}
