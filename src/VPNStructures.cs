/*
 * Interop layouts, enums and delegates for the RAS dialing calls and the window message pump.
 * Layouts that a native call fills in place are classes, RASDIALPARAMS, RASCONNSTATUS and
 * RasStats, and the others are structs. String fields are fixed inline character buffers whose
 * SizeConst counts the terminator. Enum values are the numeric codes passed to the native calls
 * and carried by the event delegates.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace CyreZo
{
    /// <summary>
    /// Fields are private; the code only passes this buffer between PeekMessage, TranslateMessage
    /// and DispatchMessage.
    /// </summary>
    public struct MSG
    {
        private int hwnd;
        private int message;
        private int wparam;
        private int lparam;
        private long time;
        private Point pt;
    }
    /// <summary>
    /// Describes an active connection; szEntryName, szDeviceType, szDeviceName and szPhonebook hold
    /// at most 256, 16, 128 and 259 characters plus a terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal struct RASCONN
    {
        public int dwSize;
        public IntPtr hrasconn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPhonebook;
        public int dwSubEntry;
        public GUID guidEntry;
    }
    /// <summary>
    /// Laid out as a 4-byte Data1, two 2-byte fields and Data4 marshalled as 8 inline bytes, 16
    /// bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;
    }
    /// <summary>
    /// One RAS device record: the device type holds up to 16 characters and the name up to 128.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct RASDEVINFO
    {
        public int dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
    }
    /// <summary>
    /// Phonebook entry written by RasSetEntryProperties. Field order must match the native layout
    /// exactly, because dwSize, taken from Marshal.SizeOf, tells the API which structure version it
    /// receives; adding, removing or reordering a field changes both that size and every later
    /// offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal struct RASENTRY
    {
        public int dwSize;
        public uint dwfOptions;
        public int dwCountryID;
        public int dwCountryCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string szAreaCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szLocalPhoneNumber;
        public int dwAlternateOffset;
        public uint ipaddr;        // RASIPADDR, four bytes
        public uint ipaddrDns;
        public uint ipaddrDnsAlt;
        public uint ipaddrWins;
        public uint ipaddrWinsAlt;
        public int dwFrameSize;
        public int dwfNetProtocols;
        public int dwFramingProtocol;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szScript;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialDll;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialFunc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string szX25PadType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25Address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25Facilities;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)]
        public string szX25UserData;
        public int dwChannels;
        public int dwReserved1;
        public int dwReserved2;
        public int dwSubEntries;
        public int dwDialMode;
        public int dwDialExtraPercent;
        public int dwDialExtraSampleSeconds;
        public int dwHangUpExtraPercent;
        public int dwHangUpExtraSampleSeconds;
        public int dwIdleDisconnectSeconds;
        /// <summary>
        /// These enums have int backing, so they marshal as 4-byte integers.
        /// </summary>
        public EntryTypes dwType;
        public EncryptionTypes dwEncryptionType;
        public int dwCustomAuthKey;
        public GUID guidId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szCustomDialDll;
        /// <summary>
        /// Set from VPNEntry.VPNStrategy by ConnectSync.
        /// </summary>
        public int dwVpnStrategy;
        public int dwfOptions2;
        public int dwfOptions3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDnsSuffix;
        public int dwTcpWindowSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPrerequisitePbk;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szPrerequisiteEntry;
        public int dwRedialCount;
        public int dwRedialPause;
    }
    /// <summary>
    /// As a class, it reaches the dial call by reference without ref, and its field initializer
    /// fills dwSize at construction.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal class RASDIALPARAMS
    {
        public int dwSize = Marshal.SizeOf(typeof(RASDIALPARAMS));
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szPhoneNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szCallbackNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szPassword;
        /// <summary>
        /// szDomain holds at most 15 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szDomain;
        public int dwSubEntry;
        public IntPtr dwCallbackId;
    }
    /// <summary>
    /// Filled in place by RasGetConnectStatus; VPNConnection copies dwError out as its error value
    /// and rasconnstate as the polled state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal class RASCONNSTATUS
    {
        public int dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
        public RASCONNSTATE rasconnstate;
        public int dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szPhoneNumber;
    }
    /// <summary>
    /// Fifteen 4-byte integers, 60 bytes; VPNConnection sets dwSize explicitly and reads only the
    /// byte counts, dwBps and the duration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class RasStats
    {
        public int dwSize;
        public int dwBytesXmited;
        public int dwBytesRcved;
        public int dwFramesXmited;
        public int dwFramesRcved;
        public int dwCrcErr;
        public int dwTimeoutErr;
        public int dwAlignmentErr;
        public int dwHardwareOverrunErr;
        public int dwFramingErr;
        public int dwBufferOverrunErr;
        public int dwCompressionRatioIn;
        public int dwCompressionRatioOut;
        public int dwBps;
        public int dwConnectDuration;
    }
    /// <summary>
    /// Only the connected and disconnected codes are named; any other state the native call reports
    /// is still stored as an unnamed value.
    /// </summary>
    internal enum RASCONNSTATE
    {
        RASCS_Connected = 0x2000,
        RASCS_Disconnected = 0x2001
    }
    /// <summary>
    /// Uses the same numbers as RASCONNSTATE, so the two named states line up value for value.
    /// </summary>
    public enum DialupConnectionState
    {
        Connected = 0x2000,
        Disconnected = 0x2001
    }
    public enum NetworkType
    {
        VPN
    }
    internal enum EntryFramingProtocols
    {
        RASFP_Ppp = 0x00000001,
        RASFP_Slip = 0x00000002,
        RASFP_Ras = 0x00000004
    }
    /// <summary>
    /// uint backing is needed because RASEO_CustomScript, 0x80000000, does not fit in an int; each
    /// value is a single bit to OR into dwfOptions.
    /// </summary>
    internal enum EntryOptions : uint
    {
        RASEO_UseCountryAndAreaCodes = 0x00000001,
        RASEO_SpecificIpAddr = 0x00000002,
        RASEO_SpecificNameServers = 0x00000004,
        RASEO_IpHeaderCompression = 0x00000008,
        RASEO_RemoteDefaultGateway = 0x00000010,
        RASEO_DisableLcpExtensions = 0x00000020,
        RASEO_TerminalBeforeDial = 0x00000040,
        RASEO_TerminalAfterDial = 0x00000080,
        RASEO_ModemLights = 0x00000100,
        RASEO_SwCompression = 0x00000200,
        RASEO_RequireEncryptedPw = 0x00000400,
        RASEO_RequireMsEncryptedPw = 0x00000800,
        RASEO_RequireDataEncryption = 0x00001000,
        RASEO_NetworkLogon = 0x00002000,
        RASEO_UseLogonCredentials = 0x00004000,
        RASEO_PromoteAlternates = 0x00008000,
        RASEO_SecureLocalFiles = 0x00010000,
        RASEO_RequireEAP = 0x00020000,
        RASEO_RequirePAP = 0x00040000,
        RASEO_RequireSPAP = 0x00080000,
        RASEO_Custom = 0x00100000,
        RASEO_PreviewPhoneNumber = 0x00200000,
        RASEO_SharedPhoneNumbers = 0x00800000,
        RASEO_PreviewUserPw = 0x01000000,
        RASEO_PreviewDomain = 0x02000000,
        RASEO_ShowDialingProgress = 0x04000000,
        RASEO_RequireCHAP = 0x08000000,
        RASEO_RequireMsCHAP = 0x10000000,
        RASEO_RequireMsCHAP2 = 0x20000000,
        RASEO_RequireW95MSCHAP = 0x40000000,
        RASEO_CustomScript = 0x80000000,
    }
    internal enum EntryProtocols
    {
        RASNP_NetBEUI = 0x00000001,
        RASNP_Ipx = 0x00000002,
        RASNP_Ip = 0x00000004
    }
    internal enum EntryTypes
    {
        RASET_Phone = 1,
        RASET_Vpn = 2,
        RASET_Direct = 3,
        RASET_Internet = 4
    }
    /// <summary>
    /// Values are not ordered by strength: ET_Optional is 3, after ET_RequireMax at 2.
    /// </summary>
    internal enum EncryptionTypes
    {
        ET_None = 0,
        ET_Require = 1,
        ET_RequireMax = 2,
        ET_Optional = 3
    }
    /// <summary>
    /// Signatures of the two events VPNConnection raises through BeginInvoke; code is a status
    /// number such as 40002 for connected.
    /// </summary>
    public delegate void DialupConStateChangedDelegate(DialupConnectionState newState, uint code);
    public delegate void TrafficOccurredDelegate(NetworkType type, int sent, int recd);
}
