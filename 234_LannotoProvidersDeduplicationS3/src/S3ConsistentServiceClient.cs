/*
 * Builds a WCF client for the consistency service. It loads the local client certificate and its
 * DNS name and passes them, together with the hosts, the connection test, the logger and the
 * username and password, to SimpleWcfClient.Create.
 */
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Providers.Deduplication.S3
{
    /// <summary>
    /// Client for consistency service.
    /// </summary>
    public class S3ConsistentServiceClient
    {
        public static SimpleWcfClient<IConsistentService> Create(string[] hosts, Func<IConsistentService, bool> testConnection, ILogProvider logger, string username, string password)
        {
            // The certificate and the DNS name are looked up under the same Client name, so the
            // two belong to one identity.
            var clientCertificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.Client, false);
            var clientDnsName = CertificateGenerator.GetDnsName(CertificateGenerator.Names.Client);

            return SimpleWcfClient.Create<IConsistentService>(string.Empty, hosts, testConnection, logger, clientCertificate, clientDnsName, username, password);
        }
    }
}
