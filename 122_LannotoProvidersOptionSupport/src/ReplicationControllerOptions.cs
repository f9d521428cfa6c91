using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Timeouts and concurrency for replication. Every timeout must be at least one second and
    /// every count at least one.
    /// </summary>
    [DataContract]
    public class ReplicationControllerOptions : BaseOptions, IReplicationControllerOptions
    {
        [DataMember]
        public TimeSpan WaitForSeedImportTimeout
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan QueueBlockTimeout
        {
            get;
            set;
        }

        [DataMember]
        public int SendingThreadCount
        {
            get;
            set;
        }

        [DataMember]
        public int SendingMaxConcurrentConnections
        {
            get;
            set;
        }
        [DataMember]
        public TimeSpan DeQueueBlockTimeout
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan EndFileTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Long timeout for waits which may take very long, e.g. waiting for a NF state which
        /// requires a helper sync
        /// </summary>
        [DataMember]
        public TimeSpan WaitResourceTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Like its neighbours, this property is a DataMember.
        /// </summary>
        [DataMember]
        public TimeSpan EndSessionTimeout
        {
            get; set;
        }

        [DataMember]
        public TimeSpan EndSessionTimeout2012
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan EndSessionShortTimeout
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan AttachDiscardTimeout
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan AttachTimeout2012
        {
            get;
            set;
        }

        /// <summary>
        /// Timeout to wait for a lock.
        /// </summary>
        [DataMember]
        public TimeSpan WaitLockTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Waiting time for a VM to turn online.
        /// </summary>
        [DataMember]
        public TimeSpan MakeVmLiveTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Time for a rollback to finish.
        /// </summary>
        [DataMember]
        public TimeSpan RollbackTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Waiting time for a rollback to finish on 2012.
        /// </summary>
        [DataMember]
        public TimeSpan RollbackTimeout2012
        {
            get;
            set;
        }

        /// <summary>
        /// Preferably smaller or equal to the network request timeout
        /// to avoid network timeouts and reconnects inside a single job.
        /// </summary>
        [DataMember]
        public TimeSpan SeedImportKeepAliveSourceInterval
        {
            // The 20-minute default sits below the 45-minute queue and resource timeouts.
            get;
            set;
        }

        /// <summary>
        /// Initialize method for options. Here it is possible to set all default
        /// values via code.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            this.WaitForSeedImportTimeout = TimeSpan.FromHours(4);
            this.QueueBlockTimeout = TimeSpan.FromMinutes(45);
            // Thread count and connection limit default to the same value, 8, but Validate does
            // not tie one to the other.
            this.SendingThreadCount = 8;
            this.SendingMaxConcurrentConnections = 8;
            this.DeQueueBlockTimeout = TimeSpan.FromHours(1);
            this.EndFileTimeout = TimeSpan.FromHours(1);
            this.WaitResourceTimeout = TimeSpan.FromMinutes(45);
            // The 2012 variants default to much longer values: 24 hours here against 3 hours.
            this.EndSessionTimeout = TimeSpan.FromHours(3);
            this.EndSessionTimeout2012 = TimeSpan.FromHours(24);
            this.EndSessionShortTimeout = TimeSpan.FromMinutes(5);
            this.AttachDiscardTimeout = TimeSpan.FromHours(4);
            this.AttachTimeout2012 = TimeSpan.FromHours(2);
            this.WaitLockTimeout = TimeSpan.FromHours(2);
            this.MakeVmLiveTimeout = TimeSpan.FromMinutes(30);
            this.RollbackTimeout = TimeSpan.FromHours(3);
            this.RollbackTimeout2012 = TimeSpan.FromHours(24);
            this.SeedImportKeepAliveSourceInterval = TimeSpan.FromMinutes(20);
        }

        /// <summary>
        /// Validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            this.CheckGreaterThanOrEqual(this.WaitForSeedImportTimeout, TimeSpan.FromSeconds(1), nameof(this.WaitForSeedImportTimeout));
            this.CheckGreaterThanOrEqual(this.QueueBlockTimeout, TimeSpan.FromSeconds(1), nameof(this.QueueBlockTimeout));
            // Zero threads or connections is rejected, so sending always has at least one worker.
            this.CheckGreaterThanOrEqual(this.SendingThreadCount, 1, nameof(this.SendingThreadCount));
            this.CheckGreaterThanOrEqual(this.SendingMaxConcurrentConnections, 1, nameof(this.SendingMaxConcurrentConnections));
            this.CheckGreaterThanOrEqual(this.DeQueueBlockTimeout, TimeSpan.FromSeconds(1), nameof(this.DeQueueBlockTimeout));
            this.CheckGreaterThanOrEqual(this.EndFileTimeout, TimeSpan.FromSeconds(1), nameof(this.EndFileTimeout));
            this.CheckGreaterThanOrEqual(this.WaitResourceTimeout, TimeSpan.FromSeconds(1), nameof(this.WaitResourceTimeout));
            this.CheckGreaterThanOrEqual(this.EndSessionTimeout, TimeSpan.FromSeconds(1), nameof(this.EndSessionTimeout));
            this.CheckGreaterThanOrEqual(this.EndSessionTimeout2012, TimeSpan.FromSeconds(1), nameof(this.EndSessionTimeout2012));
            this.CheckGreaterThanOrEqual(this.EndSessionShortTimeout, TimeSpan.FromSeconds(1), nameof(this.EndSessionShortTimeout));
            this.CheckGreaterThanOrEqual(this.AttachDiscardTimeout, TimeSpan.FromSeconds(1), nameof(this.AttachDiscardTimeout));
            this.CheckGreaterThanOrEqual(this.AttachTimeout2012, TimeSpan.FromSeconds(1), nameof(this.AttachTimeout2012));
            this.CheckGreaterThanOrEqual(this.WaitLockTimeout, TimeSpan.FromSeconds(1), nameof(this.WaitLockTimeout));
            this.CheckGreaterThanOrEqual(this.MakeVmLiveTimeout, TimeSpan.FromSeconds(1), nameof(this.MakeVmLiveTimeout));
            this.CheckGreaterThanOrEqual(this.RollbackTimeout, TimeSpan.FromSeconds(1), nameof(this.RollbackTimeout));
            this.CheckGreaterThanOrEqual(this.RollbackTimeout2012, TimeSpan.FromSeconds(1), nameof(this.RollbackTimeout2012));
            this.CheckGreaterThanOrEqual(this.SeedImportKeepAliveSourceInterval, TimeSpan.FromSeconds(1), nameof(this.SeedImportKeepAliveSourceInterval));
        }
    }
}
