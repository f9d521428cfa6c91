/*
 * Defines the exception for failures in the DEDUP component, along with its table of error codes.
 * Each constructor hands the base exception the ComponentName text, the code cast to int, an
 * optional inner exception and optional message parameters. The base class therefore sees only the
 * integer value of a code. Renumbering or reordering the Codes members changes the numbers that
 * are reported for existing errors. ErrorCode and ErrorCodeProp expose the same value, one as a
 * readonly field and one as a property.
 */
using System;

namespace Lannoto.Contracts.Deduplication
{
    /// <summary>
    /// Exception thrown on Dedup non-recoverable errors
    /// </summary>
    public class DedupException : Base.Errors.LannotoException
    {
        /// <summary>
        /// Gets a reference to the DEDUP component-error string.
        /// </summary>
        public const string ComponentName = "DEDUP";

        /// <summary>
        /// Gets the error based on the <see cref="Codes"/>
        /// </summary>
        public readonly Codes ErrorCode;

        #region Properties

        /// <summary>
        /// Gets the error based on the <see cref="Codes"/>
        /// </summary>
        public Codes ErrorCodeProp => ErrorCode;

        #endregion

        #region Constructors

        /// <inheritdoc/>
        public DedupException(Codes code, Exception innerException, params string[] parameters)
            : base(ComponentName, (int)code, innerException, parameters)
        {
            // Every other constructor chains here. The code-only one passes a null inner exception
            // and a null parameter array, the second cast to string[] so that it is not taken as
            // one null element. The inner-exception one passes null parameters. The field is set
            // after the base constructor has already received the same code as an int.
            ErrorCode = code;
        }

        /// <summary>
        /// Initializes an instance of <see cref="DedupException"/> using the error-code <see cref="Codes"/>, for where there is no inner exception.
        /// </summary>
        /// <param name="code">The specific <see cref="Codes"/> that based on the underlying cause.</param>
        /// <param name="parameters">The strings to fill the exception data. </param>
        public DedupException(Codes code, params string[] parameters)
            : this(code, null, parameters)
        { }

        /// <summary>
        /// Initializes an instance of <see cref="DedupException"/> using the error-code <see cref="Codes"/>, for where there is already an inner exception.
        /// </summary>
        /// <param name="code">The specific <see cref="Codes"/> that based on the underlying cause.</param>
        /// <param name="innerException">The provided inner exception.</param>
        public DedupException(Codes code, Exception innerException)
            : this(code, innerException, null)
        { }

        /// <summary>
        /// Initializes an instance of <see cref="DedupException"/> using the error-code <see cref="Codes"/>.
        /// </summary>
        /// <param name="code">The specific <see cref="Codes"/> that based on the underlying cause.</param>
        public DedupException(Codes code)
            : this(code, null, (string[])null)
        { }

        #endregion

        #region ErrorCodes
        /// <summary>
        /// Error Codes for the DEDUP component.
        /// </summary>
        [ErrorCodesAttribute]
        public enum Codes
        {
            /// <summary>
            /// Values from 1 to 81 are written out explicitly. Later members take their values
            /// implicitly, each one more than the one before it.
            /// </summary>
            FileInTheWay = 1,
            FileNotFound = 2,
            FailedToOpenTrackingFile = 3,
            CorruptedLockData = 4,
            /// <summary>
            /// Value 6 is left unused, as the Free marker shows, so the next code,
            /// PrevLockChecksumReadError, is 7 rather than 6.
            /// </summary>
            LockChecksumMismatch = 5,
            //Free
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
            /// <summary>
            /// Payload and checksum codes 24 to 33 are each matched by a Secondary code 10 higher,
            /// for example PayloadNotFound 24 and SecondaryPayloadNotFound 34, or
            /// PlaintextChecksumMismatch 33 and SecondaryPlaintextChecksumMismatch 43.
            /// </summary>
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
            /// <summary>
            /// Value 44 has no counterpart among 24 to 33 and falls just after the mirrored
            /// Secondary range.
            /// </summary>
            SecondaryDidNotReceiveAllBlocks = 44,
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
            /// <summary>
            /// These three codes differ only by their trailing number and take the consecutive
            /// values 55, 56 and 57.
            /// </summary>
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
            ErrorLoadingFile = 80,
            /// <summary>
            /// This is the last explicitly numbered member. A change to its value shifts every
            /// implicitly numbered member that follows it.
            /// </summary>
            VmRunningWithVirtualFloppyDiskWarning = 81,
            AltDbOpenFailed,
            BlockCompressedChecksumInvalid,
            BlockCompressedChecksumMismatch,
            BlockCompressedChecksumNotFound,
            BlockCompressedChecksumSizeMismatch,
            BlockHasNoCompressedHash,
            BlockHasNoPlaintextHash,
            BlockHashDoNotMatch,
            BlockNotYetTreated,
            BlockPlaintextChecksumInvalid,
            BlockPlaintextChecksumMismatch,
            BlockPlaintextChecksumNotFound,
            BlockPlaintextChecksumSizeMismatch,
            BlockTest_PayloadIsNull,
            BlockTreatedChecksumInvalid,
            BlockTreatedChecksumMismatch,
            BlockTreatedChecksumNotFound,
            BothBackupEndsUnsuccessfully,
            ChannelUnsuccessful,
            CopyVmConfigFilesUnsuccessfully,
            DataConnectionFailed,
            DataConnectionLost,
            DatabaseCorrupt,
            DbDeleteInterimTableFailed,
            DedupCompressedChecksumInBlockHeaderMismatch,
            DedupDbReadBlockHeader,
            DedupDbTreatedChecksumMismatch,
            DedupDbUnexpectedEndOfRawDataFile,
            DedupNonMatchingBlockInRawDataFile,
            DedupPlaintextChecksumInBlockHeaderMismatch,
            DedupServiceTimeoutError,
            DedupTreatedChecksumInBlockHeaderMismatch,
            /// <summary>
            /// The number inside these names is not the enum value. E45_MDF_EXPRESS_FORMAT, for
            /// example, evaluates to 114.
            /// </summary>
            E45_MDF_EXPRESS_FORMAT,
            E47_MISSING_ENCRYTPION_HEADER,
            E48_MDF_RESTORE_BLOCK_OFFSET_READ_FAILURE,
            E49_STORE_DATA_CHECKSUM_FAILURE,
            E50_TREATED_DATA_CHECKSUM_FAILURE,
            E60_INVALID_FOOTER,
            FailedOperationOnFile,
            FailedProcessChunkFooterVerification,
            FailedPutFile,
            FailedReadFooter,
            FailedVerifyTreatedChecksum,
            FileMappingNotFound,
            GeneralError,
            InterimVersionMismatch,
            InvalidBlocksSentForRestore,
            InvalidInterimBoundaries,
            InvalidInterimDatabase,
            MalformedDataStore,
            MismatchedChecksum,
            NoLifetimeDb,
            OffsitePrepareRestoreFailed,
            OffsiteRestoreUnexpectedError,
            OperationFailed,
            PayloadMissingOnReceiver,
            Reset,
            RestorePostProcessingFailed,
            SourceFileBackupError,
            SourceFileInUse,
            StreamReadError,
            StreamWriteError,
            ThresholdReached,
            TrackingFileAlreadyExists,
            UnableToDeleteFileTable,
            UnableToInsert,
            UnknownChunkFooterType,
            VerifyCompressedChecksum_CompressedChecksumIsNull,
            VerifyCompressedChecksum_CompressedChecksumLengthMismatch,
            VerifyCompressedChecksum_CompressedChecksumMismatch,
            VerifyPlaintextChecksum_PlaintextChecksumIsNull,
            VerifyPlaintextChecksum_PlaintextChecksumLengthMismatch,
            VerifyTreatedChecksum_TreatedChecksumIsNull,
            VerifyTreatedChecksum_TreatedChecksumLengthMismatch,
            /// <summary>
            /// VerifyTreatedChecksum_TreatedChecksumMismatch is 156 and ends the alphabetical run.
            /// The members after it are appended in no alphabetical order.
            /// </summary>
            VerifyTreatedChecksum_TreatedChecksumMismatch,
            LockValueMismatch,
            FileMissing,
            FileAlreadyExists,
            SavingFileFailed,
            MissingLockChecksum,
            InvalidBlockSizeParameters,
            FipsComplianceFailure,
            FileIsDamaged,
            FileCorrupt,
            ChecksumMismatch,
            /// <summary>
            /// HashMismatch is 167 and the final member, KeyIntegrityConflict, is 168. Adding new
            /// codes after it leaves all existing values unchanged.
            /// </summary>
            HashMismatch,
            // A stored key's lock checksum is not the one the writer expected (S3 stores).
            KeyIntegrityConflict
        }

        #endregion
    }
}
