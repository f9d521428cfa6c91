using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Super paranoid mode is active until the stored time.
    /// </summary>
    public interface ISuperParanoidOptions : IOptions
    {
        /// <summary>
        /// Time when the Super Paranoid Mode ends.
        /// </summary>
        DateTime SuperParanoidEnabledUntil { get; }

        /// <summary>
        /// Function that increments the SuperParanoidEnabledUntil by one day.
        /// </summary>
        /// <returns>True if operation succeeded, false otherwise.</returns>
        bool ExtendSuperParanoidEnabledUntil();
    }
}
