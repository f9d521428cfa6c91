using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Settings for the backup controller. Every timeout and size must pass the lower bounds in
    /// Validate before it is used.
    /// </summary>
    [DataContract]
    public class BackupControllerOptions : BaseOptions, IBackupControllerOptions
    {
        [DataMember]
        public TimeSpan MergeVhdWaitTimeoutDefault
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan MergeVhdWaitTimeoutCdp
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan TimeInBetweenMilestones
        {
            get;
            set;
        }

        [DataMember]
        public int MinBlockSize
        {
            get;
            set;
        }

        [DataMember]
        public int MaxBlockSize
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan SelectRealmTimeout
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan EndSecondaryBackupTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// This value represents the highest configuration version which could be sent during
        /// a backup when the vm has this config version.
        /// </summary>
        [DataMember]
        public decimal MaxSupportedVmConfigVersion
        {
            get;
            set;
        }

        [DataMember]
        public bool SkipInlineRetention { get; set; }

        /// <summary>
        /// Timeout for the size calculation of all backup locations of a backup job.
        /// </summary>
        [DataMember]
        public TimeSpan BackupLocationSizeCalculationTimeout { get; set; }

        /// <summary>
        /// This timeout specifies the max time we try to send "EndDoWork" to the remote
        /// secondary.
        /// </summary>
        [DataMember]
        public TimeSpan RemoteSecondaryEndDoWorkTimeout { get; set; }

        /// <summary>
        /// Initialize method for options. Here it is possible to set all default
        /// values via code.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Defaults are assigned after base.Initialize, so they take the place of anything the
            // base sets for these members.
            this.MergeVhdWaitTimeoutDefault = TimeSpan.FromMinutes(15);
            this.MergeVhdWaitTimeoutCdp = TimeSpan.FromHours(2);
            this.TimeInBetweenMilestones = TimeSpan.FromHours(4);
            // 1024 * 512 = 524,288 and 1024 * 1024 = 1,048,576, so by default the maximum is twice
            // the minimum.
            this.MinBlockSize = 1024 * 512;
            this.MaxBlockSize = 1024 * 1024;
            this.EndSecondaryBackupTimeout = TimeSpan.FromHours(12);
            this.SelectRealmTimeout = TimeSpan.FromMinutes(20d);
            // Validate rejects anything below 8, so 12 passes as a default.
            this.MaxSupportedVmConfigVersion = 12;
            this.SkipInlineRetention = false;
            this.BackupLocationSizeCalculationTimeout = TimeSpan.FromMinutes(4);
            // 4.5 minutes is 270 seconds, 30 seconds more than the size calculation timeout.
            this.RemoteSecondaryEndDoWorkTimeout = TimeSpan.FromMinutes(4.5);
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();

            // These checks are strict, so exactly one second is rejected. The checks on the last
            // two timeouts below accept exactly one second.
            this.CheckGreaterThan(this.MergeVhdWaitTimeoutDefault, TimeSpan.FromSeconds(1), nameof(this.MergeVhdWaitTimeoutDefault));
            this.CheckGreaterThan(this.MergeVhdWaitTimeoutCdp, TimeSpan.FromSeconds(1), nameof(this.MergeVhdWaitTimeoutCdp));
            this.CheckGreaterThan(this.TimeInBetweenMilestones, TimeSpan.FromSeconds(1), nameof(this.TimeInBetweenMilestones));
            // Only positivity is checked here. No relation between the minimum and maximum block
            // size is enforced.
            this.CheckGreaterThan(this.MinBlockSize, 0, nameof(this.MinBlockSize));
            this.CheckGreaterThan(this.MaxBlockSize, 0, nameof(this.MaxBlockSize));
            this.CheckGreaterThan(this.SelectRealmTimeout, TimeSpan.FromSeconds(1), nameof(this.SelectRealmTimeout));
            this.CheckGreaterThan(this.EndSecondaryBackupTimeout, TimeSpan.FromSeconds(1), nameof(this.EndSecondaryBackupTimeout));
            this.CheckGreaterThanOrEqual(this.MaxSupportedVmConfigVersion, 8m, nameof(this.MaxSupportedVmConfigVersion));
            this.CheckGreaterThanOrEqual(this.BackupLocationSizeCalculationTimeout, TimeSpan.FromSeconds(1), nameof(this.BackupLocationSizeCalculationTimeout));
            this.CheckGreaterThanOrEqual(this.RemoteSecondaryEndDoWorkTimeout, TimeSpan.FromSeconds(1), nameof(this.RemoteSecondaryEndDoWorkTimeout));
        }
    }
}
