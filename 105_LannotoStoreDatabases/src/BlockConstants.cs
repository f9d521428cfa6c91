/*
 * Byte offsets of the fields inside a 64-byte block header: three 16-byte checksum slots, then
 * lengths, an IV and a trailing checksum.
 */
namespace Lannoto.Store.Databases {
	public static class BlockConstants {
		public const int HeaderVersion = 0;
		public const int HeaderLength = 64;
		public const int VersionOffset = 51;
		public const int HeaderPlaintextChecksumOffset = 0;
		public const int HeaderTreatedChecksumOffset = 16;
		public const int HeaderCompressedChecksumOffset = 32;
		public const int HeaderPlainTextLengthOffset = 48;
		public const int HeaderTreatedLengthOffset = 52;
		public const int HeaderIVOffset = 56;
		/// <summary>
		/// 60 + 4 = 64, so the checksum fills the last four header bytes.
		/// </summary>
		public const int ChecksumOffset = 60;
		public const int ChecksumLength = 4;

	}
}
