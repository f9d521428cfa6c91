/*
 * Converts host records between three shapes: the Host type, the REST Host DTO and the HostDei
 * database-mapping row. The outgoing REST mapping adds a virtual machine count that the caller
 * supplies. The incoming one rebuilds a Host from the DTO by parsing the hypervisor name. The
 * database mapping copies the host's columns and flattens its credential object into username,
 * password and domain fields, depending on hypervisor type. The three methods share no state and
 * can be called in any order.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lannoto.Common.Tracing;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Rest.Library.Mappers
{
    public static class HostMapper
    {
        /// <summary>
        /// HypervisorType is the enum name from ToString, and the DTO-to-Host overload parses that
        /// name back, so this field round-trips. Only ID, address, cluster, label, name and type
        /// are carried.
        /// </summary>
        public static Lannoto.Contracts.Dto.Rest.Host MapHost(Host host, int vmCount)
        {
            return new Lannoto.Contracts.Dto.Rest.Host
            {
                LannotoHostId = host.ID,
                ServerAddress = host.HostAddress,
                LannotoHypervisorRef = host.ClusterId,
                LannotoHostLabel = host.HostLabel,
                HostName = host.HostName,
                NumberOfVirtualMachines = vmCount,
                HypervisorType = host.HostType.ToString()
            };
        }

        /// <summary>
        /// Only the six fields the DTO carries are set; credentials, ports, concurrency and the
        /// other settings keep the defaults of a new Host.
        /// </summary>
        public static Host MapHost(Lannoto.Contracts.Dto.Rest.Host host)
        {
            Host h = new Host();

            h.ID = host.LannotoHostId;
            h.HostAddress = host.ServerAddress;
            h.ClusterId = host.LannotoHypervisorRef;
            h.HostLabel = host.LannotoHostLabel;
            h.HostName = host.HostName;
            // Parsing ignores case, so "esx" and "Esx" give the same value. A null, empty or
            // unknown name makes Enum.Parse throw instead of picking a default.
            h.HostType = (HostType)Enum.Parse(typeof(HostType), host.HypervisorType, true);

            return h;
        }

        /// <summary>
        /// host.Credentials must be non-null, because CredentialsId reads its ID before the switch
        /// runs.
        /// </summary>
        public static Contracts.Data.Config.DatabaseMappings.HostDei MapHost(Host host)
        {
            Contracts.Data.Config.DatabaseMappings.HostDei h = new Contracts.Data.Config.DatabaseMappings.HostDei()
            {
                Id = host.ID,
                HostType = host.HostType,
                ClusterId = host.ClusterId,
                HostLabel = host.HostLabel,
                HostAddress = host.HostAddress,
                HostName = host.HostName,
                AuthenticationToken = host.AuthenticationToken,
                AccessibilityStatus = host.HostAccessibiltyStatus,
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

            // The cast depends on hypervisor type: a HyperV host must hold a NetworkCredential and
            // an Esx host a UserAccountCredential, or the cast throws. Only HyperV fills Domain,
            // and other types leave Username, Password and Domain unset.
            switch (host.HostType)
            {
                case HostType.HyperV:
                    NetworkCredential nc = (NetworkCredential)host.Credentials;
                    h.Username = nc.Username;
                    h.Password = nc.Password;
                    h.Domain = nc.Domain;
                    break;
                case HostType.Esx:
                    UserAccountCredential uac = (UserAccountCredential)host.Credentials;
                    h.Username = uac.Username;
                    h.Password = uac.Password;
                    break;
                default:
                    break;
            }

            return h;

        }
    }
}
