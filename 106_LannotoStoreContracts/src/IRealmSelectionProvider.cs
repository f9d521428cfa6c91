using System;
using Lannoto.Common.Core;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Provides a mechanism to select a realm
    /// </summary>
    public interface IRealmSelectionProvider
    {
        /// <summary>
        /// Selects one of the realms from within the space of the provider(can be from a particular backup destination etc).
        /// May create a new realm or reuse one.
        /// </summary>
        /// <param name="deadline">Deadline for selecting the realm</param>
        Guid SelectRealm(Deadline deadline);
    }
}
