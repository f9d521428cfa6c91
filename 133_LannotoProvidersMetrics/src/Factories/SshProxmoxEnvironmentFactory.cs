/*
 * Builds a Proxmox environment that connects over SSH with password authentication, using the
 * host's address and its user account credentials.
 */
using System;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Renci.SshNet;

namespace Lannoto.Providers.Metrics.Factories
{
    internal sealed class SshProxmoxEnvironmentFactory : IProxmoxEnvironmentFactory
    {
        public IProxmoxEnvironment Create(HostBase host)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            // Only UserAccountCredential supplies the username and password that
            // PasswordConnectionInfo needs, so any other credential type is rejected.
            if (!(host.Credentials is UserAccountCredential credentials))
            {
                throw new ArgumentException("Host credentials must be UserAccountCredential", nameof(host));
            }

            PasswordConnectionInfo sshConnectionInfo = new PasswordConnectionInfo(host.HostAddress, credentials.Username, credentials.Password);

            return new ProxmoxEnvironment(sshConnectionInfo);
        }
    }
}
