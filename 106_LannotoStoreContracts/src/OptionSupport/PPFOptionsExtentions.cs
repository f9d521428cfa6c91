using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Contracts.OptionSupport
{
    // Extension methods for IPPFOptions functionality
    public static class PPFOptionsExtentions
    {
        // Returns the PPF IDs of the first entry for realmId, or an empty sequence if there is none
        public static IEnumerable<int> GetFrozenPPFs(this IPPFOptions ppfOptions, Guid realmId)
        {
            // With several entries for the same realm only the first counts; a null list or a
            // missing entry both give an empty sequence, never null.
            return ppfOptions.FrozenPPFs?.FirstOrDefault(frozenInfo => frozenInfo.RealmId == realmId)?.PPFIds ?? Enumerable.Empty<int>();
        }
    }
}
