/*
 * Exposes an optional retention period as a nullable TimeSpan.
 */
using System;

namespace Lannoto.Store.Foundation.Contracts.Retention
{
    public interface IObjectRetentionPolicy
    {
        TimeSpan? RetentionPeriod { get; }
    }
}
