using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// One set of connection settings: either the hypervisor's own or the management server's, as
    /// chosen on Host.
    /// </summary>
    [DataContract()]
    public class HostConnectionDetails
    {
        /// <summary>
        /// Gets or sets the ports to use for function host.  Can be more than 1 (failover).
        /// </summary>
        [DataMember]
        public IEnumerable<int> HostPorts { get; set; }

        /// <summary>
        /// Gets or sets the host's address.
        /// </summary>
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// Gets or sets the Sso Address (Vcenter host).
        /// </summary>
        [DataMember]
        public string SsoAddress { get; set; }

        /// <summary>
        /// Gets or sets the credentials for this host.
        /// </summary>
        [DataMember]
        public Credential Credentials { get; set; }

        /// <summary>
        /// Gets or sets the Sso Cert Path (Vcenter host).
        /// </summary>
        [DataMember]
        public string SsoCertificatePath { get; set; }

        /// <summary>
        /// Gets or sets the Sso Cert Pk Password (Vcenter host).
        /// </summary>
        [DataMember]
        public string SsoCertificatePrivateKeyPassword { get; set; }

        /// <summary>
        /// Gets or sets whether or not to use the default cert for sso host (Vcenter host).
        /// </summary>
        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }
    }
}
