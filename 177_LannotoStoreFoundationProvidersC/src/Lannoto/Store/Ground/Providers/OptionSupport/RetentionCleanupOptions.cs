using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
    /// <summary>
    /// Holder and implement all contracts for RetentionCleanup options.
    /// All default values are stored here.
    /// Values defined here are taken by options profiles: <see cref="IOptionsProfileProvider"/>
    /// </summary>
    [DataContract]
    public class RetentionCleanupOptions : BaseOptions, IRetentionCleanupOptions
    {
        /// <summary>
        /// Defaults apply to both S3 and Azure; they must stay within
        /// 1..MaxDelete*DegreeOfParallelism or Validate rejects the defaults themselves.
        /// </summary>
        private const int DefaultDeleteBlocksDegreeOfParallelism = 16;
        private const int DefaultDeleteFilesDegreeOfParallelism = 16;

        /// <summary>
        /// Upper bounds enforced by Validate; raising a default above 200 needs these raised too.
        /// </summary>
        private const int MaxDeleteBlocksDegreeOfParallelism = 200;
        private const int MaxDeleteFilesDegreeOfParallelism = 200;

        /// <summary>
        /// Gets or sets the timeout used when we are setting the metadata on the files in the cloud
        /// </summary>
        [DataMember]
        public TimeSpan PPFRestrictTimeout { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of full backups to keep.
        /// This cannot be set at backup policy and, what's more, it's not configurable (exception: disk).
        /// </summary>
        [DataMember]
        public int MaxNumberOfTimestampedFilesToKeep { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of threads used to cleanup blocks from S3.
        /// </summary>
        [DataMember]
        public int S3DeleteBlocksDegreeOfParallelism { get; set; }
        /// <summary>
        /// Gets or sets the maximum number of concurrent requests/threads used to cleanup from S3.
        /// This value will be used by beats too.
        /// </summary>
        [DataMember]
        public int S3DeleteFilesDegreeOfParallelism { get; set; }
        /// <summary>
        /// Gets or sets the maximum number of threads used to cleanup blocks from Azure.
        /// </summary>
        [DataMember]
        public int AzureDeleteBlocksDegreeOfParallelism { get; set; }
        /// <summary>
        /// Gets or sets the maximum number of concurrent requests/threads used to cleanup from Azure.
        /// This value will be used by beats too.
        /// </summary>
        [DataMember]
        public int AzureDeleteFilesDegreeOfParallelism { get; set; }

        /// <summary>
        /// Sets defaults after the base defaults; properties set later (for example by an options
        /// profile) override these.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            PPFRestrictTimeout = TimeSpan.FromHours(12);
            // Keeps two full backups by default; Validate requires at least one, so zero is never
            // accepted.
            MaxNumberOfTimestampedFilesToKeep = 2;

            S3DeleteBlocksDegreeOfParallelism = DefaultDeleteBlocksDegreeOfParallelism;
            S3DeleteFilesDegreeOfParallelism = DefaultDeleteFilesDegreeOfParallelism;
            AzureDeleteBlocksDegreeOfParallelism = DefaultDeleteBlocksDegreeOfParallelism;
            AzureDeleteFilesDegreeOfParallelism = DefaultDeleteFilesDegreeOfParallelism;
        }

        /// <summary>
        /// Runs base checks first, then range checks on every value set in Initialize.
        /// </summary>
        protected override void Validate()
        {
            base.Validate();

            // Zero is allowed, so a zero timeout passes; only negative spans fail.
            CheckGreaterThanOrEqual(PPFRestrictTimeout, TimeSpan.Zero, nameof(PPFRestrictTimeout));
            CheckGreaterThanOrEqual(MaxNumberOfTimestampedFilesToKeep, 1, nameof(MaxNumberOfTimestampedFilesToKeep));

            // Parallelism must be 1..200 inclusive; zero would mean no deletions can run, so it is
            // rejected.
            CheckBetweenInclusive(S3DeleteBlocksDegreeOfParallelism, 1, MaxDeleteBlocksDegreeOfParallelism, nameof(S3DeleteBlocksDegreeOfParallelism));
            CheckBetweenInclusive(S3DeleteFilesDegreeOfParallelism, 1, MaxDeleteFilesDegreeOfParallelism, nameof(S3DeleteFilesDegreeOfParallelism));

            CheckBetweenInclusive(AzureDeleteBlocksDegreeOfParallelism, 1, MaxDeleteBlocksDegreeOfParallelism, nameof(AzureDeleteBlocksDegreeOfParallelism));
            CheckBetweenInclusive(AzureDeleteFilesDegreeOfParallelism, 1, MaxDeleteFilesDegreeOfParallelism, nameof(AzureDeleteFilesDegreeOfParallelism));
        }
    }
}
