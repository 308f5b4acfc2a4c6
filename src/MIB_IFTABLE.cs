/*
 * Managed mirrors of the IP Helper interface table: an entry count paired with an array of rows,
 * where each row holds one interface's name, index, type, status and traffic counters. The name,
 * hardware address and description buffers are fixed inline arrays sized by Win32Lib constants.
 */
using System.Runtime.InteropServices;

namespace CyreZo
{
    public struct MIB_IFTABLE
    {
        public uint dwNumEntries;
        public MIB_IFROW[] table;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MIB_IFROW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Win32Lib.MAX_INTERFACE_NAME_LEN)]
        public string wszName;
        public uint dwIndex;
        public uint dwType;
        public uint dwMtu;
        public uint dwSpeed;
        /// <summary>
        /// Only the first dwPhysAddrLen bytes of bPhysAddr hold the address.
        /// </summary>
        public uint dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Win32Lib.MAXLEN_PHYSADDR)]
        public byte[] bPhysAddr;
        public uint dwAdminStatus;
        public uint dwOperStatus;
        public uint dwLastChange;
        public uint dwInOctets;
        public uint dwInUcastPkts;
        public uint dwInNUcastPkts;
        public uint dwInDiscards;
        public uint dwInErrors;
        public uint dwInUnknownProtos;
        public uint dwOutOctets;
        public uint dwOutUcastPkts;
        public uint dwOutNUcastPkts;
        public uint dwOutDiscards;
        public uint dwOutErrors;
        public uint dwOutQLen;
        /// <summary>
        /// Likewise, only the first dwDescrLen bytes of bDescr are meaningful.
        /// </summary>
        public uint dwDescrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Win32Lib.MAXLEN_IFDESCR)]
        public byte[] bDescr;
    }
}
