/*
 * Read-only reset flag lookups: all flags, the flags for one cluster VM identifier, or the single
 * flag for that VM at one backup location.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IResetFlagsReads
    {
        List<ResetFlag> Get(ClusterVmIdentifier clusterVmIdentifier);
        ResetFlag Get(ClusterVmIdentifier clusterVmIdentifier, BackupLocation backupLocation);
        List<ResetFlag> Get();
    }
}
