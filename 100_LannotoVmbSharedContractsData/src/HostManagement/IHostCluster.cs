/*
 * Contract for a host cluster record: address, name, ports, ClusterType, credentials, ID, and the
 * same SSO address and certificate fields that IHost declares.
 */
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    public interface IHostCluster
    {
        string ClusterAddress { get; set; }
        string ClusterName { get; set; }
        IEnumerable<int> ClusterPorts { get; set; }
        ClusterType ClusterType { get; set; }
        Config.Credential Credentials { get; set; }
        string ID { get; set; }
        string SsoAddress { get; set; }
        string SsoCertificatePath { get; set; }
        string SsoCertificatePrivateKeyPassword { get; set; }
        bool SsoUseDefaultCertificate { get; set; }
    }
}
