/*
 * Static Win32 constants and P/Invoke declarations for local memory, IP Helper adapter and
 * interface queries, RAS device enumeration, message pumping and serial-port I/O, plus thin
 * wrappers over LocalAlloc and LocalFree. The class holds no state. Buffers from AllocateMemory
 * are released with DeallocateMemory. Handles from CreateFile and CreateEvent go to the comm and
 * wait functions and are closed with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreZo
{
	#region Win32 Lib Class
	/// <summary>
	/// Summary description for Win32Lib.
	/// </summary>
	public class Win32Lib
	{
		#region API memory allocation wrappers + API Constants
	
		// Declarations for memory allocation functions
		public const uint LMEM_FIXED=0x0000;
		public const uint LMEM_ZEROINIT=0x0040;
		/// <summary>
		/// Evaluates to 0x0040, because LMEM_FIXED is zero and adds no bits.
		/// </summary>
		public const uint LPTR=(LMEM_FIXED | LMEM_ZEROINIT);
		
		/// <summary>
		/// Passing LMEM_ZEROINIT alone equals LPTR (0x0000 | 0x0040 = 0x0040), which gives a fixed,
		/// zero-filled block whose handle is the pointer itself. A zero pointer comes back when the
		/// allocation fails.
		/// </summary>
		public static IntPtr AllocateMemory(uint uintSize)
		{// Allocates buffer of memory returning pointer.
			return LocalAlloc(LMEM_ZEROINIT,uintSize);
		}
		/// <summary>
		/// A zero pointer is skipped, so releasing a failed allocation does nothing; the LocalFree
		/// result is ignored.
		/// </summary>
		public static void DeallocateMemory(IntPtr ptrSource)
		{
			if (ptrSource!=IntPtr.Zero) {LocalFree(ptrSource);}
		}
		#endregion
		#region  IPAdapter related variable declaration
		#region MAXLEN_PHYSADDR
		public const int MAXLEN_PHYSADDR=8;
		#endregion
		#region MAXLEN_IFDESCR
		public const int MAXLEN_IFDESCR=256;// Max. Length of a Network Card Name field
		#endregion

		#region MIB_IFTABLE_H
		public const int MIB_IF_TYPE_ETHERNET = 6;
		public const int MAX_INTERFACE_NAME_LEN = 256;
		#endregion	
		#endregion		
		#region Dll imports for win32 functions used in communications
		#region Comms DLL Imports
		/// <summary>
		/// The StringBuilder capacities must be at least the sizes passed after them; a zero return
		/// marks failure, with the error code kept for Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("Kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern bool GetVolumeInformation(
			string RootPathName,
			StringBuilder VolumeNameBuffer,
			int VolumeNameSize,
			out uint VolumeSerialNumber,
			out uint MaximumComponentLength,
			out uint FileSystemFlags,
			StringBuilder FileSystemNameBuffer,
			int nFileSystemNameSize);
        [DllImport("kernel32.dll")]
        public static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

		/// <summary>
		/// With removeMsg set to remove, PeekMessage, TranslateMessage and DispatchMessage together
		/// form a non-blocking message pump; PeekMessage returns zero when the queue is empty.
		/// </summary>
		[DllImport("user32.Dll")]
		public static extern int PeekMessage(ref MSG ptrMsg,int hwnd,int msgFilterMin,int msgFilterMax,int removeMsg);
		[DllImport("user32.dll")]
		public static extern int TranslateMessage(ref MSG ptrMsg);
		[DllImport("user32.dll")]
		public static extern int DispatchMessage(ref MSG ptrMsg);
		/// <summary>
		/// When called with a zero or too-small buffer, it writes the required byte count into
		/// pOutBufLen. The caller then allocates that many bytes, for example with AllocateMemory,
		/// and calls again.
		/// </summary>
		[DllImport("iphlpapi.dll")]
		public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref int pOutBufLen);
		[DllImport("IPHlpApi.dll")]
		public static extern uint GetIfTable(IntPtr pIfTable, ref uint pdwSize, bool bOrder);
		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalAlloc(uint uFlags, uint Bytes); 
		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalFree(IntPtr hMem); 
		/// <summary>
		/// lpcb carries the array size in bytes in both directions and lpcDevices receives the
		/// device count; the first element's size field must be set before the call.
		/// </summary>
		[DllImport("rasapi32.dll",CharSet=CharSet.Auto)]
		public static extern uint RasEnumDevices([In, Out] RASDEVINFO[] lpRasDevInfo,ref int lpcb,out int lpcDevices); 
	
		/// <summary>
		/// This import and the kernel32 imports below it return nonzero on success and zero on
		/// failure, and SetLastError keeps the error code.
		/// </summary>
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetCommState(IntPtr portHandle, ref DCB portDCB);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int GetCommState(IntPtr portHandle, ref DCB portDCB);
		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		public static extern int BuildCommDCB(String dcbString,ref DCB portDCB);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetupComm(IntPtr portHandle, uint dwInQueue, uint dwOutQueue);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetCommTimeouts(IntPtr portHandle, ref COMMTIMEOUTS timeouts);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int GetCommTimeouts(IntPtr portHandle, ref COMMTIMEOUTS timeouts);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int ClearCommError(IntPtr portHandle, ref int errorMasks, ref COMSTAT portState);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int PurgeComm(IntPtr portHandle, int purgeFlags);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int EscapeCommFunction(IntPtr portHandle,int funcFlags);
		/// <summary>
		/// For overlapped handles this can return zero while the operation is pending;
		/// GetOverlappedResult then collects the outcome once the event in asyncState is signalled.
		/// </summary>
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int WaitCommEvent(IntPtr portHandle, ref EventMasks mask, ref OVERLAPPED asyncState);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int WriteFile(IntPtr portHandle, byte[] buffer, int noOfBytesToWrite, ref int noOfBytesWritten, ref OVERLAPPED asyncState);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int ReadFile(IntPtr portHandle,  byte[] buffer, uint noOfBytesToRead, ref int noOfReadBytes, ref OVERLAPPED asyncState);
		/// <summary>
		/// securityAttributes and templateFile are declared as int, so callers pass zero for none;
		/// the returned handle feeds the comm functions here.
		/// </summary>
		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		public static extern IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode,int securityAttributes,int creationFlags,int otherFlags,int templateFile);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int CloseHandle(IntPtr objectHandle);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int GetCommModemStatus(IntPtr portHandle,ref int modemStatus);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetEvent(IntPtr eventHandle);
		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		public static extern IntPtr CreateEvent(IntPtr eventAttributes,int manualReset,int initialState,string eventName);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int WaitForSingleObject(IntPtr handleObject,uint timeoutPeriod);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int CancelIo(IntPtr portHandle);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int GetOverlappedResult(IntPtr portHandle, ref OVERLAPPED asyncState, ref int noOfBytesTransferred, int waitForCompletion);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetCommMask(IntPtr portHandle,int eventMask);
		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		public static extern int GetDefaultCommConfig(String fileName,ref COMMCONFIG portConfig,ref uint sizeOfConfig);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int SetCommBreak(IntPtr portHandle);
		[DllImport("kernel32.dll",SetLastError=true)]
		public static extern int ClearCommBreak(IntPtr portHandle);

		#endregion
	
		#endregion			
	}
	#endregion
}
