namespace Lannoto.Store.Databases
{
    public static class RawDataFileConstants
    {
        public const int GlobalHeaderVersion = 1;

        public const int DefaultHeaderVersion = 0; // triggers handling of headers of length 64

        /// <summary>
        /// Note the following invariant - HeaderLength(DefaultHeaderVersion) == DefaultHeaderLength
        /// </summary>
        public const int DefaultHeaderLength = 64;

        public const int HeaderLengthV2 = 72;

        /// <summary>
        /// Falls inside the 4 bytes at HeaderTreatedLengthOffset, which run from 52 to 55; 51 is
        /// the last byte of the field at HeaderPlainTextLengthOffset.
        /// </summary>
        public const int VersionOffset = 51;

        public const int HeaderPlaintextChecksumOffset = 0;
        
        public const int HeaderTreatedChecksumOffset = 16;

        public const int HeaderCompressedChecksumOffset = 32;

        public const int HeaderPlainTextLengthOffset = 48;

        public const int HeaderTreatedLengthOffset = 52;

        public const int HeaderIVOffset = 56;

        /// <summary>
        /// The 4-byte header checksum fills bytes 60 to 63, between region A (0 to 59) and region B
        /// (from 64).
        /// </summary>
        public const int ChecksumOffset = 60;

        public const int HeaderKCVOffset = 64;

        /// <summary>
        /// Defines the length of header region (in the RDF header) that's written before the header checksum
        /// Version 1.2 (or lower)
        /// </summary>
        public const int HeaderRegionLengthA = 60;

        /// <summary>
        /// Defines the offset of header region (in the RDF header) that's written after the header checksum
        /// Version 1.2 (or lower)
        /// </summary>
        public const int HeaderRegionOffsetB = 64;

        public const int ChecksumLength = 4;

        /// <summary>
        /// Versions 0 and 1 use the 64-byte header; any version above 1 uses 72 bytes.
        /// </summary>
        public static int HeaderLength(int containerVersion)
        {
            if (containerVersion > 1)
            {
                return RawDataFileConstants.HeaderLengthV2;
            }

            return RawDataFileConstants.DefaultHeaderLength;
        }

        /// <summary>
        /// The part after the header checksum: 0 bytes for a 64-byte header, 8 bytes for a 72-byte
        /// header, which holds the field at HeaderKCVOffset.
        /// </summary>
        public static int HeaderRegionLengthB(int containerVersion)
        {
            return HeaderLength(containerVersion) - HeaderRegionOffsetB;
        }
    }
}
