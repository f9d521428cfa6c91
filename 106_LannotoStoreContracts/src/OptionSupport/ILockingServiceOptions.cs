using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for the locking service.
    /// </summary>
    public interface ILockingServiceOptions : IOptions, ITermServiceOptions
    {
        /// <summary>
        /// The timeout for a single acquisition attempt
        /// </summary>
        TimeSpan PerCallMaxWait { get; }
    }
}
