using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Foundation.PPF.Plumbing;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Lannoto.Store.Foundation.PPF
{
    /// <summary>
    /// Gives read-only access to payload files through a cache that may close them at any time.
    /// </summary>
    public interface IReadOnlyPpfManager
    {
        /// <summary>
        /// Gets or open readonly PPF with the specified identifier. Even if it is opened, it is NOT guaranteed
        /// to be in the same state for the next call! This is because it could have been opened and closed
        /// internally by the cache.
        /// </summary>
        /// <param name="ppfId">The PPF identifier.</param>
        /// <returns>PPF store instance</returns>
        PageStore GetOrOpenReadOnlyPPF(int ppfId);

        /// <summary>
        /// Accesses the readonly ppf safely i.e. in the event where the ppf instance is released
        /// while calling delegate, we catch record and retry at a later time.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="ppfId">The ppf identifier.</param>
        /// <param name="ppf">The ppf to consider, if it is still valid</param>
        /// <param name="pageStoreFunc">The page store function.</param>
        /// <param name="getPpfInstanceId">Method that returns a string to identify the PPF instance (for debug logging). Use extra care if this method is NULL!</param>
        /// <returns>Result of the delegate accessing the underlying ppf</returns>
        TResult AccessReadonlyPPFSafely<TResult>(int ppfId, ref PageStore ppf, Func<PageStore, TResult> pageStoreFunc, Func<PageStore, string> getPpfInstanceId = null);
    }
}
