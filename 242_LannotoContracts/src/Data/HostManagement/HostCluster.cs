/*
 * Describes a host cluster as a data contract: its ID, name, address, ports, credentials, single
 * sign-on settings, cluster type and member hosts. The constructor starts Hosts as an empty list
 * and ClusterType as Unknown, so code that builds an instance directly can add hosts without a
 * null check.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.DataBehaviors;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    [DataContract]
    public class HostCluster : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string ClusterName { get; set; }
        [DataMember]
        public Credential Credentials { get; set; }
        [DataMember]
        public string ClusterAddress { get; set; }
        [DataMember]
        public IEnumerable<int> ClusterPorts { get; set; }
        [DataMember]
        public string SsoAddress { get; set; }
        [DataMember]
        public string SsoCertificatePath { get; set; }
        [DataMember]
        public string SsoCertificatePrivateKeyPassword { get; set; }
        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }
        [DataMember]
        public List<Host> Hosts { get; set; }
        [DataMember]
        public ClusterType ClusterType { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes, so a received
        /// instance gets Hosts and ClusterType only from the serialized data.
        /// </summary>
        public HostCluster()
        {
            Hosts = new List<Host>();
            ClusterType = ClusterType.Unknown;
        }
    }
}
