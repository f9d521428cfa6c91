/*
 * Holds a list of hosts together with a host cluster; both setters are internal, so only this
 * assembly fills them.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using System.Collections.Generic;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public class LocalhostData
    {
        public List<Host> Hosts { get; internal set; }
        public HostCluster Cluster { get; internal set; }
    }
}
