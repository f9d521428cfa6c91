/*
 * Abstract base for the term-service options, serialisable as any of its three known subtypes. It
 * holds the idle-term inactivity timeout and the purge interval. Initialize defaults these to 2
 * hours and 5 minutes, and Validate requires each to be at least 100 ms. Subclasses call base
 * first in both overrides, then set and check their own values.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Kernel.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.OptionSupport
{
    [DataContract]
    [KnownType(typeof(DedupServiceOptions))]
    [KnownType(typeof(OperationServiceOptions))]
    [KnownType(typeof(LockingServiceOptions))]
    public abstract class TermServiceOptions : BaseOptions, ITermServiceOptions
    {
        /// <summary>
        /// Exposed as internal protected so derived options and this assembly can reuse the same
        /// defaults and minimums.
        /// </summary>
        internal protected static readonly TimeSpan DefaultIdleTermInactivityTimeout = TimeSpan.FromHours(2);
        internal protected static readonly TimeSpan MinIdleTermInactivityTimeout = TimeSpan.FromMilliseconds(100);
        internal protected static readonly TimeSpan DefaultIdleTermPurgeInterval = TimeSpan.FromMinutes(5);
        internal protected static readonly TimeSpan MinIdleTermPurgeInterval = TimeSpan.FromMilliseconds(100);

        [DataMember]
        public TimeSpan IdleTermInactivityTimeout { get; set; }

        [DataMember]
        public TimeSpan IdleTermPurgeInterval { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            IdleTermInactivityTimeout = DefaultIdleTermInactivityTimeout;
            IdleTermPurgeInterval = DefaultIdleTermPurgeInterval;
        }

        protected override void Validate()
        {
            base.Validate();
            CheckGreaterThanOrEqual(IdleTermInactivityTimeout, MinIdleTermInactivityTimeout, nameof(IdleTermInactivityTimeout));
            CheckGreaterThanOrEqual(IdleTermPurgeInterval, MinIdleTermPurgeInterval, nameof(IdleTermPurgeInterval));
        }
    }
}
