/*
 * Fixed byte offsets of the fields in the 64-byte raw data file header.
 */
namespace Lannoto.Contracts.Deduplication.Utils
{
    public class RDFUtilities
    {
        public const int RawDataFileHeaderLength = 64;
        public const int HeaderPlaintextChecksumOffset = 0;
        public const int HeaderTreatedChecksumOffset = 16;
        public const int HeaderCompressedChecksumOffset = 32;
        public const int HeaderPlainTextLengthOffset = 48;
        /// <summary>
        /// The chained offsets work out to 52 for the treated length, 56 for the IV and 60 for the
        /// checksum. The 4-byte checksum at 60 ends exactly at the 64-byte header length.
        /// </summary>
        public const int HeaderTreatedLengthOffset = HeaderPlainTextLengthOffset + 4;
        public const int HeaderIVOffset = HeaderTreatedLengthOffset + 4;
        public const int HeaderChecksumOffset = HeaderIVOffset + 4;
    }
}
