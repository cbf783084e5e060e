/*
 * Converts between System.Guid and the Bits.GUID struct, splitting the 16 bytes into its
 * Data1–Data4 fields and joining them back. The two methods are inverses of each other.
 */
using System;
using System.Text;

namespace PhotoDownloader
{
	internal static class BitsUtil
	{
		/// <summary>
		/// Guid.ToByteArray stores the first three fields little-endian, and BitConverter reads
		/// them in machine byte order.
		/// </summary>
		public static Bits.GUID GuidToGUID(Guid guid)
		{
			Bits.GUID bitsGuid;
			byte[] data = guid.ToByteArray();
			bitsGuid.Data1 = BitConverter.ToUInt32(data, 0);
			bitsGuid.Data2 = BitConverter.ToUInt16(data, 4);
			bitsGuid.Data3 = BitConverter.ToUInt16(data, 6);
			bitsGuid.Data4 = new Byte[8];
			Array.Copy(data, 8, bitsGuid.Data4, 0, 8);
			return bitsGuid;
		}

		public static Guid GUIDToGuid(Bits.GUID guid)
		{
			Byte[] data = new Byte[16];
			Array.Copy(BitConverter.GetBytes(guid.Data1), 0, data, 0, 4);
			Array.Copy(BitConverter.GetBytes(guid.Data2), 0, data, 4, 2);
			Array.Copy(BitConverter.GetBytes(guid.Data3), 0, data, 6, 2);
			Array.Copy(guid.Data4, 0, data, 8, 8);
			return new Guid(data);
		}
	}
}
