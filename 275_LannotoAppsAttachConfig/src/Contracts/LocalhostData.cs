/*
 * Carries a host list and a host cluster; both can be set only within this assembly, so outside
 * callers just read them.
 */
using System.Collections.Generic;

using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public class LocalhostData
    {
        public List<HostBase> Hosts { get; internal set; }

        public HostCluster Cluster { get; internal set; }
    }
}
