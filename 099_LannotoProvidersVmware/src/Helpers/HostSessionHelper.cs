namespace Lannoto.Providers.Vmware.Helpers
{
    using System;
    using System.Linq;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    /// <summary>
    /// Opens the vSphere session of a configured host.
    /// </summary>
    internal static class HostSessionHelper
    {
        /// <summary>
        /// Logs in to the host: its vCenter when it is reached through the management server,
        /// else the ESXi host, through SSO when the host names an SSO address. The host's
        /// credentials must be a user account (network credentials are one).
        /// </summary>
        public static SessionManager CreateSession(HostBase host, ILogProvider logProvider)
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));

            if (!(host.Credentials is UserAccountCredential credential))
                throw new ArgumentException("The host's credentials are not a user account", nameof(host));

            if (string.IsNullOrEmpty(credential.Username))
                throw new ArgumentNullException("username");
            if (string.IsNullOrEmpty(host.HostAddress))
                throw new ArgumentNullException("HostAddress");

            return new SessionManager(host.HostAddress, host.SsoAddress, credential.Username, credential.Password,
                host.HostPorts?.ToList(), host.SsoCertificatePath, host.SsoCertificatePrivateKeyPassword, host.SsoUseDefaultCertificate, logProvider);
        }
    }
}
