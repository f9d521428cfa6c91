/*
 * Flags enum of reasons a file was skipped. Undefined and Corrupt alias Unknown (0) and Corrupted
 * (4), and SizeChanged takes the separate bit 8.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Provides options for file status.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum SkippedFileReason
	{
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Sparse = 1,
		[EnumMember]
		Compressed = 2,
		[EnumMember]
		Encrypted = 3,
		[EnumMember]
		Corrupted = 4,
		Undefined = Unknown,
		Corrupt = Corrupted,
		[EnumMember] SizeChanged = 8,
		CompressedOrEncrypted = Compressed | Encrypted
	}
}
