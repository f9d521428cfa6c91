/*
 * Declares VM restore, link handling with a retry count, ending and terminating a restore, and a
 * free-space query. Three of the five calls report errors through an out Exception.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVssRestoreProvider
    {
        void RestoreVm(string passedBcd, string passedWmd, out Exception error);

        void HandleLink(List<string> allFiles, int retryTimes, out Exception error);

        void EndRestore(out Exception error);

        void Terminate();

        bool GetClusterOrMountPointFreeSpace(string path, out long freeSpace);
    }
}
