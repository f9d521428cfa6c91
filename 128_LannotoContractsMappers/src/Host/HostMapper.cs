/*
 * Converts host records between three shapes: the database mapping record HostDei, the
 * configuration cache Host and the shared-contract Host or HostBase. ToMapHost builds a shared
 * Host from a database record and picks where connection details and which credential type go by
 * host type and by whether the management server connection is used. The two ToHost overloads copy
 * between the cache object and the shared contract, passing credentials through ToCredential.
 * ToHostDei goes the other way and flattens the credential into username, password and domain
 * strings. ToMapHost writes a default domain back into the record it was given.
 */
using Lannoto.Constants;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigData = Lannoto.Contracts.Data;

namespace Lannoto.Contracts.Mappers.Host
{
    public static class HostMapper
    {
        /// <summary>
        /// An empty or null HostLabel falls back to HostName, so the returned host always carries a
        /// label when HostName is set.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Config.Host ToMapHost(this ConfigData.Config.DatabaseMappings.HostDei hostDei)
        {
            var host = new Lannoto.Vmb.SharedContracts.Data.Config.Host
                {
                    ID = hostDei.Id,
                    HostName = hostDei.HostName,
                    HostLabel = string.IsNullOrEmpty(hostDei.HostLabel)
                                    ? hostDei.HostName //we have an old ish database where host label is empty.
                                    : hostDei.HostLabel,
                    HostType = hostDei.HostType,
                    UseManagementServerConnection = hostDei.UseManagementServerConnection,
                    ClusterId = hostDei.ClusterId,
                    AuthenticationToken = hostDei.AuthenticationToken,
                    Removed = hostDei.Removed,
                    ManagedByBackupAgentId = hostDei.ManagedByBackupAgentId,
                    HostOperatingSystemType = hostDei.HostOperatingSystem,
                    IsAzureStackHci = hostDei.IsAzureStackHci
                };

            // save connection info
            if (host.HostType == HostType.HyperV)
            {
                // For Hyper-V hosts that use the management server connection, no ports, address
                // or credentials are copied from the record. When a domain is present the
                // credential is a NetworkCredential, otherwise a UserAccountCredential built with
                // the default HashType, 0 and true.
                if (!hostDei.UseManagementServerConnection)
                {
                    // Hyper-V ports and address go into HypervisorConnectionDetails, not onto the
                    // host itself as in the other branch.
                    host.HypervisorConnectionDetails.HostPorts = hostDei.HostPorts;
                    host.HypervisorConnectionDetails.HostAddress = hostDei.HostAddress;

                    // Fallback!
                    host.HypervisorConnectionDetails.Credentials =
                        !String.IsNullOrEmpty(hostDei.Domain)
                            ? new NetworkCredential(
                                hostDei.CredentialsId,
                                hostDei.Username,
                                hostDei.Password,
                                hostDei.Domain)
                            : new UserAccountCredential(
                                hostDei.CredentialsId,
                                hostDei.Username,
                                hostDei.Password,
                                default(HashType),
                                0,
                                true) as Lannoto.Vmb.SharedContracts.Data.Config.Credential;
                }
            }
            else
            {
                // Non-Hyper-V hosts keep their address on the host object and always get a
                // NetworkCredential in the connection details.
                host.HostAddress = hostDei.HostAddress;

                // This writes into the caller's record, not just the result: with Domain empty and
                // HostName "node1", both the credential domain and hostDei.Domain become "node1".
                if (String.IsNullOrEmpty(hostDei.Domain)) // Domain filled on cluster level only
                {
                    hostDei.Domain = hostDei.HostName;
                }

                host.HypervisorConnectionDetails.Credentials =
                    new NetworkCredential(
                        hostDei.CredentialsId,
                        hostDei.Username,
                        hostDei.Password,
                        hostDei.Domain);
            }

            // No null check is made on hostDei, so a null record fails on the first property read.
            return host;
        }

        /// <summary>
        /// Maps a Host configuration cache object to an Host object
        /// </summary>
        /// <param name="host">The host configuration cache object</param>
        /// <param name="virtualMachines">The list of virtual machines belonging to the host</param>
        public static Lannoto.Vmb.SharedContracts.Data.Config.Host ToHost(
            this ConfigData.ConfigCache.Host host,
            List<Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachines = null)
        {
            // A null cache host gives null instead of an exception, so callers can map optional
            // lookups directly.
            if (host == null)
            {
                return null;
            }

            // virtualMachines is stored as passed and stays null when omitted. Removed and
            // RestoreOnly are not set from the cache object here.
            return new Lannoto.Vmb.SharedContracts.Data.Config.Host
                   {
                       ID = host.Id,
                       VirtualMachines = virtualMachines,
                       ClusterId = host.ClusterFk,
                       HardwareId = host.HardwareId,
                       AuthenticationToken = host.AuthenticationToken,
                       AutoBackupAllVms = host.AutoBackupAllVms,
                       EncryptionKeyOverride = host.EncryptionKeyOverride,
                       ExternalIdentifier = host.ExternalIdentifier,
                       HostAccessibiltyStatus = host.AccessibilityStatus,
                       HostAddress = host.HostAddress,
                       HostLabel = host.HostLabel,
                       HostName = host.HostName,
                       HostPorts = host.HostPorts,
                       HostType = host.HostType,
                       LicenseKeyId = host.LicenseKeyFk,
                       MaxConcurrency = host.MaxConcurrency,
                       MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                       SsoAddress = host.HostSsoAddress,
                       Version = host.Version,
                       Credentials = host.Credential.ToCredential(),
                       HostOperatingSystemType = host.HostOperatingSystemType,
                       ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                       IsAzureStackHci = host.IsAzureStackHci,
                       FleecingStorage = host.FleecingStorage,
                       UseManagementServerConnection = host.UseManagementServerConnection
                   };
        }

        /// <summary>
        /// Maps an host object to a Host configuration cache object
        /// </summary>
        /// <param name="host">The host object</param>
        public static ConfigData.ConfigCache.Host ToHost(this HostBase host)
        {
            // Unlike the reverse overload there is no null check, so a null host throws. HostPorts
            // is turned into a new list with ToList, and null ports stay null through the ?.
            // operator. Removed, RestoreOnly, the accessibility status and the virtual machines
            // are not carried into the cache object.
            return new ConfigData.ConfigCache.Host
                   {
                       Id = host.ID,
                       ClusterFk = host.ClusterId,
                       HardwareId = host.HardwareId,
                       AuthenticationToken = host.AuthenticationToken,
                       AutoBackupAllVms = host.AutoBackupAllVms,
                       EncryptionKeyOverride = host.EncryptionKeyOverride,
                       ExternalIdentifier = host.ExternalIdentifier,
                       HostAddress = host.HostAddress,
                       HostLabel = host.HostLabel,
                       HostName = host.HostName,
                       HostPorts = host.HostPorts?.ToList(),
                       HostType = host.HostType,
                       LicenseKeyFk = host.LicenseKeyId,
                       MaxConcurrency = host.MaxConcurrency,
                       MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                       HostSsoAddress = host.SsoAddress,
                       UseManagementServerConnection = host.UseManagementServerConnection,
                       Version = host.Version,
                       Credential = host.Credentials.ToCredential(),
                       HostOperatingSystemType = host.HostOperatingSystemType,
                       ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                       IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci),
                       FleecingStorage = host.FleecingStorage
                   };
        }

        /// <summary>
        /// Maps an host object to a Host database mapping object
        /// </summary>
        /// <param name="host">The host object</param>
        public static ConfigData.Config.DatabaseMappings.HostDei ToHostDei(this HostBase host)
        {
            // The accessibility status is cast between the two enum types by its numeric value, so
            // both enums must keep the same numbering for the status to survive.
            var hostDei = new ConfigData.Config.DatabaseMappings.HostDei()
                          {
                              Id = host.ID,
                              HostName = host.HostName,
                              HostAddress = host.HostAddress,
                              HostSsoAddress = host.SsoAddress,
                              UseManagementServerConnection = host.UseManagementServerConnection,
                              HostLabel = host.HostLabel,
                              HostPorts = host.HostPorts,
                              HostType = host.HostType,
                              AuthenticationToken = host.AuthenticationToken,
                              ClusterId = host.ClusterId,
                              AutoBackupAllVms = host.AutoBackupAllVms,
                              HardwareId = host.HardwareId,
                              Version = host.Version,
                              AccessibilityStatus = (ConfigData.Config.HostAccessibilityStatus)host.HostAccessibiltyStatus,
                              Removed = host.Removed,
                              MaxConcurrency = host.MaxConcurrency,
                              MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                              ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                              RestoreOnly = host.RestoreOnly,
                              HostOperatingSystem = host.HostOperatingSystemType,
                              IsAzureStackHci = host.IsAzureStackHci
                          };

            // Credential fields are filled only when ToCredential returns a value; otherwise
            // CredentialsId, Username, Password and Domain keep their defaults.
            var credential = host.Credentials.ToCredential();

            if (credential != null)
            {
                // The ID comes from the original Credentials object, while username and password
                // are read from the converted credential and turned into plain strings.
                hostDei.CredentialsId = host.Credentials.ID;
                hostDei.Username = credential.Username.ToUnsecureString();
                hostDei.Password = credential.Password.ToUnsecureString();
                hostDei.Domain = credential.Domain;
            }

            // This must run after the credential block, because that block sets CredentialsId and
            // would otherwise overwrite the cleared value. Username, password and domain stay
            // filled even when the ID is cleared.
            if (host.UseManagementServerConnection
                && host.HostType == HostType.HyperV)
            {
                hostDei.CredentialsId = null;
            }

            // The returned record has CredentialsId null for a Hyper-V host using the management
            // server connection, matching ToMapHost, which skips credentials in that case.
            return hostDei;
        }
    }
}
