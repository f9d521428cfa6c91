/*
 * Identifies a file by volume serial number and a file ID held as two 64-bit halves, with value
 * equality over those three fields. The explicit layout lets the 64-bit serial number also be read
 * as low and high 32-bit halves, which only the hash uses. Only the three DataMember fields are
 * serialized.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataStructures;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
	[StructLayout(LayoutKind.Explicit)]
	[DataContract]
	public struct SystemFileIdentifier
	{
		[FieldOffset(0)]
		[DataMember]
		public ulong VolumeSerialNumber;

		[FieldOffset(0)]
		public uint VolumeSerialNumberLow;

		[FieldOffset(4)]
		public uint VolumeSerialNumberHigh;

		[FieldOffset(8)]
		[DataMember]
		public ulong FileIdLow;

		[FieldOffset(16)]
		[DataMember]
		public ulong FileIdHigh;

		public SystemFileIdentifier(ulong volumeSerialNumber, ulong fileIdLow, ulong fileIdHigh)
		{
			VolumeSerialNumberLow = (uint)volumeSerialNumber;
			VolumeSerialNumberHigh = (uint)(volumeSerialNumber >> 32);
			VolumeSerialNumber = volumeSerialNumber;
			FileIdLow = fileIdLow;
			FileIdHigh = fileIdHigh;
		}

		public static bool operator ==(SystemFileIdentifier a, SystemFileIdentifier b)
		{
			return a.VolumeSerialNumber == b.VolumeSerialNumber && a.FileIdLow == b.FileIdLow && a.FileIdHigh == b.FileIdHigh;
		}

		public static bool operator !=(SystemFileIdentifier a, SystemFileIdentifier b)
		{
			return a.VolumeSerialNumber != b.VolumeSerialNumber || a.FileIdLow != b.FileIdLow || a.FileIdHigh != b.FileIdHigh;
		}

		public override bool Equals(object o)
		{
			if (!(o is SystemFileIdentifier))
			{
				return false;
			}

			return (SystemFileIdentifier)o == this;
		}

		public override int GetHashCode()
		{
			// Each 64-bit field is split into two 32-bit parts, so all 192 bits feed the hash.
			return ObjectHash.CombineHashCodes((int)VolumeSerialNumberLow, (int)VolumeSerialNumberHigh, (int)FileIdLow, (int)(FileIdLow >> 32), (int)FileIdHigh, (int)(FileIdHigh >> 32));
		}
	}
}
