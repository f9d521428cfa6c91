/*
 * HostCluster is a serializable description of a host cluster: its identity, address and ports,
 * credentials, SSO settings, cluster type and member hosts.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.DataBehaviors;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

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

        /// <summary>
        /// Ports are declared as IEnumerable&lt;int&gt;, so a caller may supply any sequence,
        /// including one that is evaluated lazily.
        /// </summary>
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
        /// The data contract serializer does not run this constructor. A deserialized instance
        /// keeps Hosts and ClusterType only as the payload supplies them.
        /// </summary>
        public HostCluster()
        {
            Hosts = new List<Host>();
            ClusterType = ClusterType.Unknown;
        }
    }
}
