using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Snapshot and operation timing for Hyper-V and VMM.
    /// </summary>
    [DataContract]
    public class VSSOptions : BaseOptions, IVSSOptions
    {
        /// <summary>
        /// Time period which is used to look for older Hyper-V snapshots
        /// to search for.<br />
        /// Used in HyperV operations
        /// </summary>
        [DataMember]
        public TimeSpan SnapshotNewerThan
        {
            get;
            set;
        }

        /// <summary>
        /// Time used for loops of VMM operations on 2012
        /// to check if the environment already prepared the operation
        /// to be executed<br />
        /// Used in VMM/Hyper-V operations
        /// </summary>
        [DataMember]
        public TimeSpan MaximumTimeout2012
        {
            get;
            set;
        }

        /// <summary>
        /// Time used for loops of VMM operations on 2008
        /// to check if the environment already prepared the operation
        /// to be executed<br />
        /// Used in VMM/Hyper-V operations
        /// </summary>
        [DataMember]
        public TimeSpan MaximumTimeout2008
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan MaximumOperationTimeout
        {
            get;
            set;
        }
        /// <summary>
        /// These two logging flags are not range-checked and default to off.
        /// </summary>
        [DataMember]
        public bool PelveviaDebugLogging
        {
            get;
            set;
        }
        [DataMember]
        public bool PelveviaTraceLogging
        {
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
            // 240 seconds is 4 minutes.
            this.SnapshotNewerThan = TimeSpan.FromSeconds(240);
            // 720 minutes is 12 hours. The 2008 default is 72 hours, six times longer.
            this.MaximumTimeout2012 = TimeSpan.FromMinutes(720);
            this.MaximumTimeout2008 = TimeSpan.FromHours(72);
            this.MaximumOperationTimeout = TimeSpan.FromMinutes(720);
            this.PelveviaDebugLogging = false;
            this.PelveviaTraceLogging = false;
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            // Every value here only needs to be at least one second. No upper bound is enforced.
            this.CheckGreaterThanOrEqual(this.SnapshotNewerThan, TimeSpan.FromSeconds(1), nameof(this.SnapshotNewerThan));
            this.CheckGreaterThanOrEqual(this.MaximumTimeout2012, TimeSpan.FromSeconds(1), nameof(this.MaximumTimeout2012));
            this.CheckGreaterThanOrEqual(this.MaximumTimeout2008, TimeSpan.FromSeconds(1), nameof(this.MaximumTimeout2008));
            this.CheckGreaterThanOrEqual(this.MaximumOperationTimeout, TimeSpan.FromSeconds(1), nameof(this.MaximumOperationTimeout));
        }
    }
}
