namespace Lannoto.Providers.Deduplication.Contracts.Retention {
    using System;
    using System.Collections.Generic;

    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;

    /// <summary>
    /// Finds VMs with no backup within the TTL and untracks them from the realm list.
    /// </summary>
    public interface IStaleVmsRetentionManager {

        /// <summary>
        /// Clears the tracking information for stale VMs that have not created a backup within the TTL period in days from the realm list folder.
        /// </summary>
        ///
        /// <param name="dataVerificationProvider">   Reset before each VM's repository is opened. </param>
        /// <param name="killListService">   The kill list service. </param>
        /// <param name="realmGuid">         The realm unique identifier. </param>
        ///
        /// <returns>
        /// LannotoTuple&lt;System.Int, IList&lt;System.String&gt;&gt;
        /// </returns>
        LannotoTuple<int, IList<string>> ProcessStaleVms(IDataVerificationProvider dataVerificationProvider, IKillListService killListService, Guid realmGuid);
    }
}
