/*
 * Byte-sized flags for extra error detail; one flag besides None.
 */
using System;

namespace Lannoto.Contracts.Data.Messages
{
	[Flags]
	public enum ErrorMessageExtraDetailType : byte
	{
		None = 0x0,
		VmHasMigratedFromHost = 0x1,
	}
}
