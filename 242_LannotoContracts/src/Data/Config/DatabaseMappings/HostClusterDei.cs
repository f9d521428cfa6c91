/*
 * Carries one host cluster record as a data contract: identity, name and address, cluster kind,
 * and credentials given either by reference through CredentialsId or inline as user, password and
 * domain. It also holds SSO address and certificate settings and the ports used to reach the
 * cluster. Every property is a DataMember, so all of them travel when serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.Config.DatabaseMappings
{
    [DataContract]
    public class HostClusterDei
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterAddress { get; set; }

        [DataMember]
        public ClusterType ClusterType { get; set; }
        
        [DataMember]
        public string CredentialsId { get; set; }

		[DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string SsoAddress { get; set; }

        [DataMember]
        public string SsoCertificatePath { get; set; }

        [DataMember]
        public string SsoCertificatePrivatePassword { get; set; }

        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }

        /// <summary>
        /// Nothing here initializes this sequence, so a new instance holds null rather than an
        /// empty list until ports are assigned.
        /// </summary>
        [DataMember]
        public IEnumerable<int> ClusterPorts { get; set; }
    }
}
