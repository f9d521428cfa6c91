using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for the operation service.
    /// </summary>
    public interface IOperationServiceOptions : IOptions, ITermServiceOptions
    {
        /// <summary>
        /// This is to make sure that the processes do not run into time difference based timeouts if there is a time jump.
        /// </summary>
        TimeSpan Clock_Leeway { get; set; }
        /// <summary>
        /// The maximum lock wait before rechecking the timeout scenarios.
        /// </summary>
        TimeSpan RestrictPerCallMaxWait { get; set; }
    }
}
