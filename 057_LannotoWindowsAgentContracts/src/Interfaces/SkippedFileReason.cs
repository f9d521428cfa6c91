namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;

	[Flags]
	public enum SkippedFileReason
	{
		Sparse = 1,
		Compressed = 2,
		Encrypted = 4,
		Corrupted = 8
	}
}
