/*
 * Describes one open iSCSI port for a session, together with what is needed to reach its host:
 * address, type, name, token, domain credentials, more ports, and single sign-on certificate
 * settings. Every member is a data member, and none gets a default.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using System.Collections.Generic;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    using Messages;
    using System.Runtime.Serialization;

    [DataContract]
    public class OpenIscsiPort
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// This is the single port on IpAddress, kept apart from the HostPorts list.
        /// </summary>
        [DataMember]
        public int IscsiPort { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostAuthenticationToken { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostUsername { get; set; }

        [DataMember]
        public string HostPassword { get; set; }

        [DataMember]
        public string HostDomain { get; set; }
        
        /// <summary>
        /// Starts null. Unlike the list in OpenIscsiPortsInfo, nothing creates it by default.
        /// </summary>
        [DataMember]
        public List<int> HostPorts { get; set; }

        [DataMember]
        public string SsoCertificatePath { get; set; }

        [DataMember]
        public string SsoCertificatePrivateKeyPassword { get; set; }

        [DataMember]
        public string SsoAddress { get; set; }

        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }
    }
}
