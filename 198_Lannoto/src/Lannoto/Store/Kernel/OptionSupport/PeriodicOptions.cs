/*
 * Holds the period and first delay of the periodic timer, each reset to ten seconds before stored
 * values are read.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Kernel.OptionSupport
{
    /// <summary>
    /// Timing of the shared periodic timer: first tick after FirstCheck, then every CheckPeriod.
    /// </summary>
    [DataContract]
    public class PeriodicOptions : BaseOptions, IPeriodicOptions
    {
        [DataMember]
        public TimeSpan CheckPeriod { get; set; }

        [DataMember]
        public TimeSpan FirstCheck { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            CheckPeriod = TimeSpan.FromSeconds(10);
            FirstCheck = TimeSpan.FromSeconds(10);
        }

        protected override void Validate()
        {
            base.Validate();
            // A zero period is rejected but a zero first delay is allowed, so the first tick may
            // come at once while later ticks keep a positive spacing.
            CheckGreaterThan(CheckPeriod, TimeSpan.Zero, nameof(CheckPeriod));
            CheckGreaterThanOrEqual(FirstCheck, TimeSpan.Zero, nameof(FirstCheck));
        }
    }
}
