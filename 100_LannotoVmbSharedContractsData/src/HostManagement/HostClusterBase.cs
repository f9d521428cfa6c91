/*
 * Describes a host cluster for serialization: its id and name, credentials, address and ports, Sso
 * address and certificate settings, and cluster type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    [DataContract]
    public class HostClusterBase : IIdentifiable, IHostCluster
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
        /// Declared as IEnumerable, so any sequence can be assigned, and callers must enumerate it
        /// rather than index into it.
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
        public ClusterType ClusterType { get; set; }

        /// <summary>
        /// Only ClusterType gets a value here, Unknown. The reference members, ClusterPorts
        /// included, start null, and SsoUseDefaultCertificate starts false.
        /// </summary>
        public HostClusterBase()
        {
            ClusterType = ClusterType.Unknown;
        }
    }
}
