/*
 * Combinable skip reasons; Corrupt aliases Corrupted, and CompressedOrEncrypted sets both bits (2
 * | 4 = 6).
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;

	[Flags]
	public enum SkippedFileReason
	{
		None = 0,
		Sparse = 1,
		Compressed = 2,
		Encrypted = 4,
		Corrupted = 8,
		Corrupt = Corrupted,
		SizeChanged = 16,
		CompressedOrEncrypted = Compressed | Encrypted
	}
}
