/*
 * Copies one adapter record out of unmanaged memory into managed fields. Each field is read at a
 * fixed byte offset. The offsets match a layout with 4-byte pointers and 4-byte times. An adapter
 * record embeds several address lists, and each list entry reads its own Next link plus two
 * 16-byte address strings.
 */
using System;

namespace CyreZo
{
	// Extracts data from Ptr objects
	public class IP_ADDRESS_STRING
	{
		// fields
		public String String;

		// constructors
		public IP_ADDRESS_STRING(IntPtr ptrSource, Int32 intOffset)
		{
			this.String = MarshalPtr.getASCIIString(ptrSource, intOffset, 16);
		}
	}

	// Extracts data from Ptr objects
	public class IP_ADDR_STRING
	{
		// fields
		public IntPtr Next;
		public IP_ADDRESS_STRING IPAddress;
		public IP_ADDRESS_STRING IPMask;
		public Int32 Context;

		// constructors
		public IP_ADDR_STRING(IntPtr ptrSource)
		{
			// Next, the address text at 4, the mask text at 20 (4 + 16) and Context at 36 (20 +
			// 16) add up to 40 bytes for each list entry.
			this.Next = MarshalPtr.getIntPtr(ptrSource, 0);
			this.IPAddress = new IP_ADDRESS_STRING(ptrSource, 4);
			this.IPMask = new IP_ADDRESS_STRING(ptrSource, 20);
			this.Context = MarshalPtr.getInt(ptrSource, 36);
		}
	}

	// Extracts data from Ptr objects
	public class IP_ADAPTER_INFO
	{
		//fields
		public IntPtr Next;
		public UInt32 ComboIndex;
		public String AdapterName;
		public String Description;
		public UInt32 AddressLength;
		public Byte[] Address;
		public UInt32 Index;
		public UInt32 Type;
		public UInt32 DhcpEnabled;
		public IP_ADDR_STRING CurrentIpAddress;
		public IP_ADDR_STRING IpAddressList;
		public IP_ADDR_STRING GatewayList;
		public IP_ADDR_STRING DhcpServer;
		public UInt32 HaveWins;
		public IP_ADDR_STRING PrimaryWinsServer;
		public IP_ADDR_STRING SecondaryWinsServer;
		public Int32 LeaseObtained;
		public Int32 LeaseExpires;

		// constructors
		public IP_ADAPTER_INFO(IntPtr ptrSource)
		{
			this.Next = MarshalPtr.getIntPtr(ptrSource, 0);
			this.ComboIndex = MarshalPtr.getUInt(ptrSource, 4);
			// The name is read from offset 8 through 263. The description starts at 268, and the
			// address length comes after it at 400 (268 + 128 + 4).
			this.AdapterName = MarshalPtr.getASCIIString(ptrSource, 8, 256);
			this.Description = MarshalPtr.getASCIIString(ptrSource, 268, 128);
			this.AddressLength = MarshalPtr.getUInt(ptrSource, 400);
			this.Address = MarshalPtr.getByteArray(ptrSource, 404, 8);
			this.Index = MarshalPtr.getUInt(ptrSource, 412);
			this.Type = MarshalPtr.getUInt(ptrSource, 416);
			this.DhcpEnabled = MarshalPtr.getUInt(ptrSource, 420);
			// The embedded lists follow each other 40 bytes apart: 428, 468 and 508. HaveWins
			// comes right after, at 548.
			this.IpAddressList = new IP_ADDR_STRING(new IntPtr(ptrSource.ToInt64() + 428));
			this.GatewayList = new IP_ADDR_STRING(new IntPtr(ptrSource.ToInt64() + 468));
			this.DhcpServer = new IP_ADDR_STRING(new IntPtr(ptrSource.ToInt64() + 508));
			this.HaveWins = MarshalPtr.getUInt(ptrSource, 548);
			this.PrimaryWinsServer = new IP_ADDR_STRING(new IntPtr(ptrSource.ToInt64() + 552));
			this.SecondaryWinsServer = new IP_ADDR_STRING(new IntPtr(ptrSource.ToInt64() + 592));
			this.LeaseObtained = MarshalPtr.getInt(ptrSource, 632);
			this.LeaseExpires = MarshalPtr.getInt(ptrSource, 636);
		}
	}
}
