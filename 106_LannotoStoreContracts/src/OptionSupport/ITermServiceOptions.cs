/*
 * Idle term timeout and purge interval, mixed into several service option interfaces.
 */
using System;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface ITermServiceOptions
    {
        TimeSpan IdleTermInactivityTimeout { get; }
        TimeSpan IdleTermPurgeInterval { get; }
    }
}
