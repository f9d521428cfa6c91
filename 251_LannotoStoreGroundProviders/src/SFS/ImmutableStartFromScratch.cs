/*
 * Refuses every start-from-scratch request: PerformReset always throws a session exception, and
 * OnReset is stored but never invoked here.
 */
namespace Lannoto.Store.Ground.Providers.SFS
{
    using System;

    using Lannoto.Store.Contracts;

    internal class ImmutableStartFromScratch : IStartFromScratch
    {
        public Action OnReset { get; set; }

        public void PerformReset()
        {
            throw new StoreSessionException(
                "StartFromScratchImmutableBackupLocation",
                new string[] { });
        }
    }
}
