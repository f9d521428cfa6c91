/*
 * Translates host records between three shapes: a HostBase into the REST Host DTO, that DTO back
 * into a configuration Host, and a configuration Host into the HostDei database mapping. The REST
 * directions carry only identity, label, address and hypervisor type, plus a VM count supplied by
 * the caller. The database direction also flattens the host's credentials into plain username,
 * password and domain fields, chosen by HostType.
 */
namespace Lannoto.Contracts.Mappers.Rest
{
    using System;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using DatabaseMapping = Data.Config.DatabaseMappings;
    using Dto = Dto;

    public static class HostMapper
    {
        /// <summary>
        /// vmCount comes from the caller; the host object is not asked for it.
        /// </summary>
        public static Dto.Rest.Host MapHost(HostBase host, int vmCount)
        {
            return new Dto.Rest.Host()
            {
                LannotoHostId = host.ID,
                ServerAddress = host.HostAddress,
                LannotoHypervisorRef = host.ClusterId,
                LannotoHostLabel = host.HostLabel,
                HostName = host.HostName,
                NumberOfVirtualMachines = vmCount,
                HypervisorType = host.HostType.ToString(),
            };
        }

        /// <summary>
        /// HypervisorType is parsed case-insensitively, matching the ToString output of the first
        /// overload; null or unknown text makes Enum.Parse throw. Credentials and the other Host
        /// fields are left as a new Host sets them.
        /// </summary>
        public static Host MapHost(Dto.Rest.Host host)
        {
            var result = new Host()
            {
                ID = host.LannotoHostId,
                HostAddress = host.ServerAddress,
                ClusterId = host.LannotoHypervisorRef,
                HostLabel = host.LannotoHostLabel,
                HostName = host.HostName,
                HostType = (HostType)Enum.Parse(typeof(HostType), host.HypervisorType, true)
            };

            return result;
        }

        public static DatabaseMapping.HostDei MapHost(Host host)
        {
            // CredentialsId dereferences host.Credentials, so a host without credentials throws
            // NullReferenceException here. AccessibilityStatus is a plain enum cast, so it depends
            // on the two enums sharing underlying values.
            var result = new Data.Config.DatabaseMappings.HostDei()
            {
                Id = host.ID,
                HostType = host.HostType,
                ClusterId = host.ClusterId,
                HostLabel = host.HostLabel,
                HostAddress = host.HostAddress,
                HostName = host.HostName,
                AuthenticationToken = host.AuthenticationToken,
                AccessibilityStatus = (Data.Config.HostAccessibilityStatus)host.HostAccessibiltyStatus,
                AutoBackupAllVms = host.AutoBackupAllVms,
                CredentialsId = host.Credentials.ID,
                HardwareId = host.HardwareId,
                HostPorts = host.HostPorts,
                HostSsoAddress = host.SsoAddress,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                Removed = host.Removed,
                Version = host.Version,
                UseManagementServerConnection = host.UseManagementServerConnection
            };

            // Hyper-V hosts must hold a NetworkCredential and VMware hosts a
            // UserAccountCredential, or the cast throws. VMware has no domain, and other host
            // types leave Username, Password and Domain unset.
            switch (host.HostType)
            {
                case HostType.HyperV:
                    var credentialHyperV = (NetworkCredential)host.Credentials;
                    result.Username = credentialHyperV.Username;
                    result.Password = credentialHyperV.Password;
                    result.Domain = credentialHyperV.Domain;
                    break;
                case HostType.VmWare:
                    var credentialVmware = (UserAccountCredential)host.Credentials;
                    result.Username = credentialVmware.Username;
                    result.Password = credentialVmware.Password;
                    break;
            }

            return result;
        }
    }
}
