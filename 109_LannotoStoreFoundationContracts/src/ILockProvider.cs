using System;
using Lannoto.Common.Utils;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>Generates LockId objects based on ILockManager</summary>
    /// <remarks>The main reason for having this class separate than ILockManager is to abstract
    ///     existance of entity from client code and simplify it.
    /// </remarks>
    public interface ILockProvider
    {
        /// <summary>
        /// The returned handle holds the lock until released; the timeout bounds how long
        /// acquisition may wait.
        /// </summary>
        IReleasable AcquireLock(string key, LockMode lockMode, TimeSpan timeout);
    }
}
