/*
 * Host record that repeats most ReplicationHostBaseBrief fields rather than inheriting them, and
 * adds Domain, Username and Password as plain strings, a StandaloneHostLabel and a ClusterDei. It
 * has no accessibility or environment status, replicated-VM count or IsLocalHost.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    public class ReplicationHostDei
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        // The standalone ESXi host's label behind a management server; empty tests the management
        // server itself (as the offsite server's UI service (264) reads it).
        [DataMember]
        public string StandaloneHostLabel { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public List<int> HostPorts { get; set; }

        /// <summary>
        /// Domain, Username and Password sit directly on the host here, where
        /// ReplicationHostUnsafeBrief groups them in a Credential object.
        /// </summary>
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        /// <summary>
        /// Typed ClusterDei, not one of the ClusterBrief types used by the Brief host classes.
        /// </summary>
        [DataMember]
        public ClusterDei Cluster { get; set; }
    }
}
