/*
 * Scheduling options: the first check time and the period between checks.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IPeriodicOptions : IOptions
    {
        TimeSpan CheckPeriod { get; }
        TimeSpan FirstCheck { get; }

    }
}
