using System;

namespace Lannoto.Contracts.Deduplication
{
    /// <summary>
    /// Exception thrown on errors of S3 (and S3 compatible) deduplication stores: bad credentials,
    /// region or bucket, lock and health check failures.
    /// </summary>
    public class S3Exception : Base.Errors.LannotoException
    {
        /// <summary>
        /// Gets a reference to the S3 component-error string.
        /// </summary>
        public const string ComponentName = "S3";

        /// <summary>
        /// Gets the error based on the <see cref="Codes"/>
        /// </summary>
        public readonly Codes ErrorCode;

        #region Constructors

        public S3Exception(Codes code, Exception innerException, params string[] parameters)
            : base(ComponentName, (int)code, innerException, parameters)
        {
            ErrorCode = code;
        }

        public S3Exception(Codes code)
            : this(code, null, (string[])null)
        { }

        #endregion

        #region ErrorCodes
        /// <summary>
        /// Error Codes for the S3 component.
        /// </summary>
        [ErrorCodesAttribute]
        public enum Codes
        {
            InvalidAccessKey = 1,
            InvalidSecretKey,
            InvalidAccessSecret,
            InvalidSID,
            InvalidBucketName,
            InvalidBucketRegion,
            WrongS3Region,
            S3EmptyBucketName,
            S3BucketNotFound,
            BucketDoesntExist,
            BucketAddressingInvalid,
            BucketVersioningConfiguredAsEnabled,
            MD5ContentMDMismatch,
            RealmSelectorNotFound,
            ClientSideSessionLockFailed,
            OperationLockAcquisitionFailed,
            Timeout,
            HealthCheckFailed
        }

        #endregion
    }
}
