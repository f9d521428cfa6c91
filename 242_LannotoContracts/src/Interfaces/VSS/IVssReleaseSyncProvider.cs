/*
 * Registers job ids under a snapshot id and checks whether the given jobs have completed, with
 * canRelease returned as an out value.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVssReleaseSyncProvider
    {
        void AddJobs(string snapshotId, List<string> jobIds);

        bool JobsCompleted(List<string> jobIds, out bool canRelease);
    }
}
