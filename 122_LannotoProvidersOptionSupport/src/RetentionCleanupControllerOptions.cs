/*
 * Settings for retention cleanup: a default elapsed time, an optional list of locations, two
 * degrees of parallelism and a retention period for master encryption keys. Initialize assigns
 * defaults after the base class. Validate bounds each value except the location list to a closed
 * range.
 */
using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Common.Utils;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    [DataContract]
    public class RetentionCleanupControllerOptions : BaseOptions, IRetentionCleanupControllerOptions
    {
        [DataMember]
        public TimeSpan DefaultElapsedTime
        {
            get;
            set;
        }

        [DataMember]
        public string[] RunRetentionLocations
        {
            get;
            set;
        }

        [DataMember]
        public int RealmDegreeOfParallelism
        {
            get;
            set;
        }

        [DataMember]
        public int LocationDegreeOfParallelism
        {
            get;
            set;
        }

        [DataMember]
        public TimeSpan MasterEncKeyRetentionPeriod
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
            this.DefaultElapsedTime = TimeSpan.FromHours(6);
            // Null by default and not checked in Validate, so both null and an empty array pass
            // validation.
            this.RunRetentionLocations = null;
            // Both degrees of parallelism default to 1 and may be raised to at most 99.
            this.RealmDegreeOfParallelism = 1;
            this.LocationDegreeOfParallelism = 1;
            this.MasterEncKeyRetentionPeriod = TimeSpan.FromDays(365);
        }

        /// <summary>
        /// validate method for options. Here it is possible to check values
        /// against max/min/forbidden values etc.
        /// This method can throw <see cref="ValidationException"/>
        /// </summary>
        protected override void Validate()
        {
            base.Validate();
            // The range is one second to 24 hours, closed at both ends. The 6-hour default sits
            // inside it, while 25 hours would be rejected.
            this.CheckBetweenInclusive(this.DefaultElapsedTime, TimeSpan.FromSeconds(1), TimeSpan.FromHours(24), nameof(this.DefaultElapsedTime));
            this.CheckBetweenInclusive(this.RealmDegreeOfParallelism, 1, 99, nameof(this.RealmDegreeOfParallelism));
            this.CheckBetweenInclusive(this.LocationDegreeOfParallelism, 1, 99, nameof(this.LocationDegreeOfParallelism));
            // Key retention is bounded from one day to 36135 days inclusive, and the default of
            // 365 days passes.
            this.CheckBetweenInclusive(this.MasterEncKeyRetentionPeriod, TimeSpan.FromDays(1), TimeSpan.FromDays(36135), nameof(this.MasterEncKeyRetentionPeriod));
        }
    }
}
