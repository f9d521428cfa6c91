/*
 * Looks up reset flags in the config cache, either all of them, those for one cluster and VM, or
 * the one flag for a cluster, a VM and a backup location.
 */
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class ResetFalgsRead : IResetFlagsReads
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public ResetFalgsRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null)
            {
                throw new ArgumentNullException(nameof(configCacheDatabase));
            }
            this.configCacheDatabase = configCacheDatabase;
        }

        public List<ResetFlag> Get(ClusterVmIdentifier clusterVmIdentifier)
        {
           // Both ClusterId and VirtualMachineSystemId must match exactly; no match gives an empty
           // list. Select(s => s) passes the rows through unchanged.
           return configCacheDatabase.ResetFlag.Where(w => w.ClusterId == clusterVmIdentifier.ClusterId &&
                w.VirtualMachineSystemId == clusterVmIdentifier.VirtualMachineSystemId).Select(s => s).ToList();
        }

        public List<ResetFlag> Get()
        {
            // Returns every flag with no filtering.
            return configCacheDatabase.ResetFlag.ToList();
        }

        public ResetFlag Get(ClusterVmIdentifier clusterVmIdentifier, BackupLocation backupLocation)
        {
           // The static string.Equals makes two null ids count as a match. Returns the first flag
           // that matches the cluster, the VM and the location, or null if none does.
           return configCacheDatabase.ResetFlag.FirstOrDefault(w => string.Equals(w.BackupLocationId, backupLocation.ID) && w.ClusterId == clusterVmIdentifier.ClusterId &&
                w.VirtualMachineSystemId == clusterVmIdentifier.VirtualMachineSystemId);
        }
    }
}
