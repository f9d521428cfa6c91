/*
 * Extends the base cluster record with a list of hosts. The list starts empty so callers can add
 * to it without a null check, and the base constructor has already set ClusterType before this one
 * runs.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    [DataContract]
    public class HostCluster : HostClusterBase, IIdentifiable, IHostCluster
    {
        [DataMember]
        public List<Host> Hosts { get; set; }

        public HostCluster()
        {
            Hosts = new List<Host>();
            ClusterType = ClusterType.Unknown;
        }
    }
}
