/*
 * Exposes an optional keep-until date, which may be null.
 */
using System;

namespace Lannoto.Store.Foundation.Contracts.Retention
{
    public interface IObjectLifetimeProvider
    {
        DateTime? KeepUntil { get; }
    }
}
