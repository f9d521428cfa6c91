/*
 * Exception raised by the deduplication component. It carries a typed Codes value and passes the
 * component name "DEDUP", the integer code, an optional inner exception and message parameters to
 * LannotoException. Every shorter constructor chains to the full one.
 */
using System;
using Lannoto.Resources.Strings;
using Lannoto.Base.Errors;

namespace Lannoto.Providers.Deduplication.Errors
{
    public class DedupException : LannotoException
    {
 		public const String ComponentName = "DEDUP";

        /// <summary>
        /// The explicit numbers are what the base receives as the integer code, so renumbering a
        /// member changes the reported code. Value 6 is not used.
        /// </summary>
        [ErrorCodes]
        public enum Codes
        {
            FileInTheWay = 1,
            FileNotFound = 2,
            FailedToOpenTrackingFile = 3,
            CorruptedLockData = 4,
            LockChecksumMismatch = 5,
            PrevLockChecksumReadError = 7,
            PrevChecksumMismatch = 8,
            FailedToPutFile = 9,
            FailedToCreateRawDataFile = 10,
            FailedToCreateFreeSpaceDb = 11,
            FileNotTracked = 12,
            FailedToTrackFile = 13,
            FileIsCorrupted = 14,
            RawDataFileHeaderCheckFailed = 15,
            PrevFileNotFound = 16,

            FailedBackupFile = 17,
            DedupServiceFailure = 18,

            Timeout = 19,
            ServerAborted = 20,
            FailedToConnectToAos = 21,
            FailedToReconnectToAos = 22,
            StartFromScratchRequired = 23,

            PayloadNotFound = 24,

            TreatedChecksumNotFound = 25,
            TreatedChecksumInvalid = 26,
            TreatedChecksumMismatch = 27,

            CompressedChecksumNotFound = 28,
            CompressedChecksumInvalid = 29,
            CompressedChecksumMismatch = 30,

            PlaintextChecksumNotFound = 31,
            PlaintextChecksumInvalid = 32,
            PlaintextChecksumMismatch = 33,

            SecondaryPayloadNotFound = 34,

            SecondaryTreatedChecksumNotFound = 35,
            SecondaryTreatedChecksumInvalid = 36,
            SecondaryTreatedChecksumMismatch = 37,

            SecondaryCompressedChecksumNotFound = 38,
            SecondaryCompressedChecksumInvalid = 39,
            SecondaryCompressedChecksumMismatch = 40,

            SecondaryPlaintextChecksumNotFound = 41,
            SecondaryPlaintextChecksumInvalid = 42,
            SecondaryPlaintextChecksumMismatch = 43,

            SecondaryDidNotReceiveAllBlocks = 44,

#pragma warning disable 1591

            ExpressFailedReadHeaderSize = 45,
            ExpressReadFooterMismatch = 46,
            ExpressReadEncryptionIvLengthError = 47,
            ExpressReadPayloadLengthError = 48,
            ExpressPlaintextChecksumMismatch = 49,
            ExpressTreatedChecksumMismatch = 50,


            SecondaryCopyVmFailed = 51,
            SecondaryCopyVmConfigFailed = 52,
            SecondaryFailedToFetchMappingFile = 53,
            SecondarySourceFileIdNotFound = 54,
            SecondaryServerError1 = 55,
            SecondaryServerError2 = 56,
            SecondaryServerError3 = 57,
            FailedToFetchFile = 58,
            SecondaryTransferBlocksFailed = 59,
            ExpressReadFooterError = 60,
            ExpressVerifyTreatedChecksumFailed = 61,
            RawDataFileTruncatedPayload = 62,
            RawDataFileVerifyTreatedChecksumFailed = 63,
            BadBlockThresholdExceeded = 64,
            FipsNotSupported = 65,
            SecondaryBadBlockNotHealed = 66,
            SourceBlockChecksumFailed = 67,
            PrevMappingVersionMismatch = 68,
            PrevInterimVersionMismatch = 69,
            DatabaseKvpNotFound = 70,
            DatabaseDateNotUtc = 71,
            MapDbDeleteFileFailed = 72,
            MapDbUpdateFileSizeFailed = 73,
            MapDbInsertBlocksFailed = 74,
            MapDbDeleteIntervalFailed = 75,
            MapDbMergeInterimBoundaryCheckFailed = 76,
            RawDataFileHeaderPlainChecksumMismatch = 77,
            RawDataFileHeaderTreatedChecksumMismatch = 78,
            RawDataFileHeaderCompressedChecksumMismatch = 79,
            #pragma warning restore 1591
        }

        /// <summary>
        /// Kept alongside the integer code given to the base, so callers can read the code as the
        /// enum.
        /// </summary>
        public readonly Codes ErrorCode;

        /// <summary>
        /// A read-only property form of the ErrorCode field.
        /// </summary>
        public Codes ErrorCodeProp
        {
            get
            {
                return ErrorCode;
            }
        }

        public DedupException(Codes code, Exception innerException, params string[] parameters)
            : base(DedupException.ComponentName, (int)code, innerException, parameters)
        {
            this.ErrorCode = code;
        }
        
        public DedupException(Codes code, params string[] parameters)
            : this(code, null, parameters)
        { }
        
        /// <summary>
        /// The null binds to the string array itself, so the full constructor receives a null
        /// parameters array rather than an array holding one null.
        /// </summary>
        public DedupException(Codes code, Exception innerException)
			: this(code, innerException, null)
		{ }
		
        /// <summary>
        /// The cast rules out the overload taking only a params string array, because Exception
        /// does not convert to string. This makes the call resolve to the full constructor with a
        /// null inner exception and null parameters.
        /// </summary>
        public DedupException(Codes code)
			: this(code, (Exception)null, null)
		{ }
    }
}
