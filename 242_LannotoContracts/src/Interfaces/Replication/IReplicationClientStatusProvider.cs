/*
 * Declares asynchronous replication boot-status and status refreshes for given VMs, plus a handler
 * for an AOS refresh timer tick count.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config.DatabaseMappings;

namespace Lannoto.Contracts.Interfaces.Replication
{
    public interface IReplicationClientStatusProvider
    {
        void GetReplicationVmsBootStatusAsync(List<VirtualMachineHostDei> virtualMachineIdentifiers);
        void UpdateReplicationStatusAsync(List<string> virtualMachineDbIds);
        void HandleRefreshAOSTimer(long count);

    }
}
