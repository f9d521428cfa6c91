/*
 * Serializable cleanup options holding one restrict timeout, which defaults to twelve hours and
 * must not be negative.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
    [DataContract]
    public class RetentionCleanupOptions : BaseOptions, IRetentionCleanupOptions
    {
        [DataMember]
        public TimeSpan PPFRestrictTimeout { get; set; }


        protected override void Initialize()
        {
            base.Initialize();
            PPFRestrictTimeout = TimeSpan.FromHours(12);
        }

        protected override void Validate()
        {
            base.Validate();

            // Unlike the metadata timeouts, zero is accepted here and there is no upper limit.
            CheckGreaterThanOrEqual(this.PPFRestrictTimeout, TimeSpan.Zero, "PPFRestrictTimeout");
        }
    }
}
