/*
 * Term options for the locking service that add PerCallMaxWait. It defaults to 3 seconds and must
 * validate to at least 100 ms, on top of the inherited idle-term checks.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.OptionSupport
{
    [DataContract]
    public sealed class LockingServiceOptions : TermServiceOptions, ILockingServiceOptions
    {
        [DataMember]
        public TimeSpan PerCallMaxWait { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            PerCallMaxWait = TimeSpan.FromSeconds(3);
        }

        protected override void Validate()
        {
            base.Validate();
            CheckGreaterThanOrEqual(PerCallMaxWait, TimeSpan.FromMilliseconds(100), nameof(PerCallMaxWait));
        }
    }
}
