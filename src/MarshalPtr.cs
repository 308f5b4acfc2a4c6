/*
 * Reads integers, chars, byte blocks, pointers and strings from unmanaged memory at a base pointer
 * plus a byte offset. Most readers copy the bytes with Marshal.Copy into a managed buffer and
 * convert them with BitConverter or an Encoding, so multi-byte values follow the machine's byte
 * order. A zero base pointer skips the read and yields a default: zero, '\0', an empty string or a
 * zero-filled array. Both string readers cut the decoded text at its first null character.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreZo
{
	/// <summary>
	/// Reads typed values from unmanaged memory at a given offset.
	/// </summary>
	public class MarshalPtr
	{
		public MarshalPtr()
		{
		}

		private static IntPtr offsetPointer(IntPtr ptrSource, int intOffset)
		{
			// Adds in 64-bit arithmetic, so a negative offset moves backwards; base 0x1000 with
			// offset 8 gives 0x1008.
			return new IntPtr(ptrSource.ToInt64() + intOffset);
		}

		private static string trimAtNull(string text)
		{
			if (text.Length > 0)
			{
				// Fixed-width fields may hold shorter text padded with nulls, so everything from
				// the first null on is dropped: "AB\0\0" becomes "AB".
				int nullIndex = text.IndexOf('\0');
				if (nullIndex >= 0)
					text = text.Substring(0, nullIndex);
			}
			return text;
		}

		public static char getChar(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[2];
			char result = '\0';
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 2);
				// A char is one two-byte UTF-16 code unit.
				result = BitConverter.ToChar(buffer, 0);
			}
			return result;
		}

		public static byte[] getByteArray(IntPtr ptrSource, int intOffset, int intLen)
		{
			// The array is allocated before the pointer check, so a zero pointer still returns
			// intLen zeroed bytes.
			byte[] buffer = new byte[intLen];
			if (ptrSource != IntPtr.Zero)
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, intLen);
			return buffer;
		}

		public static short getShortInt(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[2];
			short result = 0;
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 2);
				result = BitConverter.ToInt16(buffer, 0);
			}
			return result;
		}

		public static ushort getUShortInt(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[2];
			ushort result = 0;
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 2);
				result = BitConverter.ToUInt16(buffer, 0);
			}
			return result;
		}

		public static int getInt(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[4];
			int result = 0;
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 4);
				result = BitConverter.ToInt32(buffer, 0);
			}
			return result;
		}

		public static long getLong(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[8];
			long result = 0L;
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 8);
				result = BitConverter.ToInt64(buffer, 0);
			}
			return result;
		}

		public static uint getUInt(IntPtr ptrSource, int intOffset)
		{
			byte[] buffer = new byte[4];
			uint result = 0u;
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, 4);
				result = BitConverter.ToUInt32(buffer, 0);
			}
			return result;
		}

		public static string getUnicodeString(IntPtr ptrSource, int intOffset, int intCharsToGet)
		{
			// Encoding.Unicode is UTF-16 with two bytes per character, so 10 characters copy 20
			// bytes.
			int byteCount = intCharsToGet * 2;
			byte[] buffer = new byte[byteCount];
			string result = "";
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, byteCount);
				result = Encoding.Unicode.GetString(buffer, 0, buffer.Length);
			}
			return trimAtNull(result);
		}

		public static string getASCIIString(IntPtr ptrSource, int intOffset, int intCharsToGet)
		{
			int byteCount = intCharsToGet;
			byte[] buffer = new byte[byteCount];
			string result = "";
			if (ptrSource != IntPtr.Zero)
			{
				Marshal.Copy(offsetPointer(ptrSource, intOffset), buffer, 0, byteCount);
				// One byte per character; bytes above 127 decode as '?'.
				result = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
			}
			return trimAtNull(result);
		}

		public static IntPtr getIntPtr(IntPtr ptrSource, int intOffset)
		{
			IntPtr result = IntPtr.Zero;
			if (ptrSource != IntPtr.Zero)
				result = Marshal.ReadIntPtr(ptrSource, intOffset);
			return result;
		}
	}
}
