using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Settings for tracing garbage collections. Both values must be at least half a second.
    /// </summary>
    [DataContract]
    public class GCTraceOptions : BaseOptions, IGCTraceOptions
    {
        [DataMember]
        public TimeSpan SlowGCThreshold
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan TraceInterval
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
            // 20 seconds is 40 times the 500 ms lower bound that Validate enforces.
            this.SlowGCThreshold = TimeSpan.FromSeconds(20);
            this.TraceInterval = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            // Both bounds are inclusive, so exactly 500 ms is accepted.
            CheckGreaterThanOrEqual<TimeSpan>(this.SlowGCThreshold, TimeSpan.FromMilliseconds(500), nameof(this.SlowGCThreshold));
            CheckGreaterThanOrEqual<TimeSpan>(this.TraceInterval, TimeSpan.FromMilliseconds(500), nameof(this.TraceInterval));
        }
    }
}
