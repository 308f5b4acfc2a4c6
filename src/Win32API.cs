/*
 * Declares flag sets, codes and native layouts for serial port communication: event masks, modem
 * status and error bits, DCB control bits, and purge and escape codes. It also declares the DCB,
 * COMSTAT, COMMCONFIG, COMMTIMEOUTS and OVERLAPPED structures, SYSTEM_INFO, and a delegate that
 * carries an EventMasks value. Sequential layouts keep fields in the order the native calls
 * expect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace CyreZo
{
    #region Enums
    [Flags]
    public enum EventMasks
    {
        None = 0,
        RxChar = 0x0001,
        RXFlag = 0x0002,
        TxBufferEmpty = 0x0004,
        ClearToSend = 0x0008,
        DataSetReady = 0x0010,
        CarrierDetect = 0x0020,
        Break = 0x0040,
        StatusError = 0x0080,
        Ring = 0x0100,
        Rx80Full = 0x0400,
        Event1 = 0x0800,
        Event2 = 0x1000,
        Power = 0x2000,

        /// <summary>
        /// AllPC is exactly RxChar through Ring ORed together (0x1ff), and AllCE sets every bit
        /// from RxChar up to Power (0x3fff).
        /// </summary>
        AllCE = 0x3fff,
        AllPC = 0x01ff
    };

    [Flags]
    public enum PortStatusFlags : int
    {
        SetClearToSend = 0x10,
        SetDataSetReady = 0x20,
        SetRingIndicator = 0x40,
        SetCarrierDetect = 0x80,
    }

    /// <summary>
    /// These are sequential codes, not bit masks, numbered like EscapeFunctionFlags 3 to 9, so
    /// combining them with | yields meaningless values.
    /// </summary>
    public enum PortLineFlags : int
    {
        SetRTS = 3,
        ClearRTS = 4,
        SetDTR = 5,
        ClearDTR = 6,
        ResetDEV = 7,
        SetBREAK = 8,
        ClearBREAK = 9
    }

    [Flags]
    public enum CommErrorFlags : int
    {
        RXOVER = 0x01, // Receive Queue overflow
        OVERRUN = 0x02, // Receive Overrun Error
        RXPARITY = 0x04, // Receive Parity Error
        FRAME = 0x08, // Receive Framing error
        BREAK = 0x10, // Break Detected
        TXFULL = 0x0100, // TX Queue is full
        IOE = 0x0400,// IO Device Error
        MODE = 0x8000, //Requested mode unsupported        
    }

    [Flags]
    public enum DCBFieldMask : uint
    {
        fBinary = 0x00001, /* Binary Mode (skip EOF check)    */
        fParity = 0x00002, /* Enable parity checking          */
        fOutxCtsFlow = 0x00004, /* CTS handshaking on output       */
        fOutxDsrFlow = 0x00008, /* DSR handshaking on output       */
        /// <summary>
        /// fDtrControl and fRTSControl span two bits each and are read as (BitField &amp; mask)
        /// &gt;&gt; shift; for example, BitField 0x2011 gives RTS (0x2011 &amp; 0x3000) &gt;&gt; 12
        /// = 2 and DTR (0x2011 &amp; 0x30) &gt;&gt; 4 = 1.
        /// </summary>
        fDtrControl = 0x00030, /* DTR Flow control                */
        fDsrSensitivity = 0x00040, /* DSR Sensitivity              */
        fTXContinueOnXoff = 0x00080, /* Continue TX when Xoff sent */
        fOutX = 0x00100, /* Enable output X-ON/X-OFF        */
        fInX = 0x00200, /* Enable input X-ON/X-OFF         */
        fErrorChar = 0x00400, /* Enable Err Replacement          */
        fNull = 0x00800, /* Enable Null stripping           */
        fRTSControl = 0x03000, /* Rts Flow control                */
        fAbortOnError = 0x04000, /* Abort all I/O on Error          */
    }

    /// <summary>
    /// Bits combine, e.g. TxClear | RXClear = 0x000C clears both queues.
    /// </summary>
    [Flags]
    public enum PurgeFlags
    {
        TxAbort = 0x0001,
        RXAbort = 0x0002,
        TxClear = 0x0004,
        RXClear = 0x0008,
    }

    public enum EscapeFunctionFlags : uint
    {
        SetXOff = 1,
        SetXOn = 2,
        SetRTS = 3,
        ClrRTS = 4,
        SetDTR = 5,
        ClrDTR = 6,
        ResetDev = 7,
        SetBreak = 8,
        ClrBread = 9,
    }

    public enum IOMode
    {
        NonOverlapped = 0,
        Overlapped = 1
    };

    public enum ATCommandType
    {
        Get = 0,
        Set = 1,
        GetAll = 2
    }

    /// <summary>
    /// Number of Stop bits
    /// </summary>
    public enum DataStopBit
    {
        One = 1,
        Two = 2
    }

    public enum DataParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3
    }
    #endregion
    #region Structures
    [StructLayout(LayoutKind.Sequential)]
    public struct COMSTAT
    {
        /// <summary>
        /// fBitFields packs status flags, while cbInQue and cbOutQue count the bytes waiting in the
        /// input and output queues.
        /// </summary>
        public uint fBitFields;
        public uint cbInQue;
        public uint cbOutQue;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct COMMCONFIG
    {
        public uint dwSize;
        public ushort wVersion;
        public ushort wReserved;
        public DCB dcbx;
        public uint dwProviderSubType;
        public uint dwProviderOffset;
        public uint dwProviderSize;
        public ushort wcProviderData;
    };

    /// <summary>
    /// 28 bytes as laid out; DCBlength is set to that size before native calls, BitField packs the
    /// DCBFieldMask bits, and Parity and StopBits are byte codes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DCB
    {
        public uint DCBlength;
        public uint BaudRate;
        public uint BitField;
        public ushort wReserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public ushort wReserved1;
    };

    /// <summary>
    /// Holds IntPtr and UIntPtr fields, so its size differs between 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_INFO
    {
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public UIntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    };

    /// <summary>
    /// Timeouts in milliseconds; a total read timeout is the multiplier times the bytes requested
    /// plus the constant, e.g. 10 × 50 + 100 = 600 ms.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMMTIMEOUTS
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    };

    /// <summary>
    /// Offset and OffsetHigh form one 64-bit position, OffsetHigh &lt;&lt; 32 | Offset, and hEvent
    /// is signalled when the overlapped operation completes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OVERLAPPED
    {
        public uint Internal;
        public uint InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        public System.IntPtr hEvent;
    };

    #endregion

    /// <summary>
    /// Receives the EventMasks bits of the communication events that occurred.
    /// </summary>
    public delegate void CommEventDelegate(EventMasks Mask);
}
