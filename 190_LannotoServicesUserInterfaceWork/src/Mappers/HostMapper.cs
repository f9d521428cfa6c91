/*
 * Translates host, cluster and virtual-machine records between the data-layer types (Host,
 * HostBase, BackupLocationParentHost, HostCluster) and the user-interface DTOs (HostBrief,
 * HostBaseBrief, HostDei, HostClusterDei and the summary briefs), in both directions. The outbound
 * mappers flatten nested connection details and credentials into flat fields, choosing which
 * fields to fill from the runtime credential type. They resolve license state by matching license
 * ids against a caller-supplied LicenseDetails list through LicenseMapper. The inbound mappers
 * rebuild credential objects, picking UserAccountCredential or NetworkCredential from the host
 * type and whether a domain was given, and some of them write defaults back into the DTO they were
 * handed. The Sort overloads then order mapped lists into cluster groups followed by standalone
 * hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    /// <summary>
    /// Holds no state; each method builds its result from its arguments, and the only side effects
    /// are the writes back into input objects noted on the methods that make them.
    /// </summary>
    public static class HostMapper
    {
        /// <summary>
        /// Extension that copies a Host into a HostDei field by field. Credentials are converted
        /// through ToCredential and written only when that conversion yields a non-null result, so
        /// a host without usable credentials leaves CredentialsId, Username, Password and Domain at
        /// their HostDei defaults.
        /// </summary>
        public static HostDei ToHostDei(this Host host)
        {
            var returnHostDei = new HostDei()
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
                AccessibilityStatus = host.HostAccessibiltyStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystem = host.HostOperatingSystemType,
                IsAzureStackHci = host.IsAzureStackHci
            };

            var credentials = host.Credentials.ToCredential();
            if (credentials != null)
            {
                // The id is read from the original host.Credentials rather than from the converted
                // object, while username and password come from the converted credential's secure
                // strings and are turned into plain strings for the DTO.
                returnHostDei.CredentialsId = host.Credentials.ID;
                returnHostDei.Username = SecureStringHelper.ToUnsecureString(credentials.Username);
                returnHostDei.Password = SecureStringHelper.ToUnsecureString(credentials.Password);
                returnHostDei.Domain = credentials.Domain;
            }

            return returnHostDei;
        }

        public static ClusterVmIdentifier Map(ClusterVmIdentifierBrief hostVmIdentifierBrief)
        {
            return new ClusterVmIdentifier()
            {
                ClusterId = hostVmIdentifierBrief.ClusterId,
                VirtualMachineSystemId = hostVmIdentifierBrief.VirtualMachineSystemId
            };
        }

        public static List<ClusterVmIdentifier> Map(List<ClusterVmIdentifierBrief> clusterVmIdentifierBriefs)
        {
            // Select(Map) binds to the single-item overload above. An empty list yields an empty
            // list, and a null list makes Select throw ArgumentNullException.
            return clusterVmIdentifierBriefs.Select(Map).ToList();
        }

        /// <summary>
        /// Flattens a Host into a HostBrief, including connection details, credentials, cluster
        /// data, license state and per-VM license entries; licenseDetails is optional, and leaving
        /// it out gives every license MapNull().
        /// </summary>
        public static HostBrief Map(Host host, List<LicenseDetails> licenseDetails = null)
        {
            // The lookup only runs when the host has a non-blank LicenseKeyId. A null
            // licenseDetails list, a blank key or no matching LicenseId all lead to
            // LicenseMapper.MapNull(), so License is always filled. Example: key "K1" with details
            // for "K0" and "K1" maps the "K1" entry together with its CannotUseLicenseKeyReason.
            var licenseDetailsToUse = licenseDetails?.FirstOrDefault(w=> !string.IsNullOrWhiteSpace(host.LicenseKeyId) && w.LicenseId.Equals(host.LicenseKeyId));
            var licenseToUse = licenseDetailsToUse != null ? LicenseMapper.Map(licenseDetailsToUse,licenseDetailsToUse.CannotUseLicenseKeyReason) : LicenseMapper.MapNull();

            // IsManaged mirrors UseManagementServerConnection, Authenticated is true whenever a
            // token is present, and null port collections become empty lists so the brief never
            // carries null ports.
            var brief = new HostBrief
            {
                Id = host.ID,
                HostName = host.HostName,
                HostType = (int)host.HostType,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                UseManagementServerConnection = host.UseManagementServerConnection,
                IsManaged = host.UseManagementServerConnection,
                ClusterId = host.ClusterId,
                HardwareId = host.HardwareId,
                IsLocalHost = host.HostAddress.IsLocalIpAddress(),
                AuthenticationToken = host.AuthenticationToken,
                Authenticated = !string.IsNullOrEmpty(host.AuthenticationToken),
                HasConnectedLocations = host.HasConnectedLocations,
                ManagementServerAddress = host.ManagementServerConnectionDetails.HostAddress,
                ManagementServerSsoAddress = host.ManagementServerConnectionDetails.SsoAddress,
                ManagementServerPorts = host.ManagementServerConnectionDetails.HostPorts == null
                    ? new List<int>()
                    : host.ManagementServerConnectionDetails.HostPorts.ToList(),
                HypervisorAddress = host.HypervisorConnectionDetails.HostAddress,
                HypervisorSsoAddress = host.HypervisorConnectionDetails.SsoAddress,
                HypervisorPorts = host.HypervisorConnectionDetails.HostPorts == null
                    ? new List<int>()
                    : host.HypervisorConnectionDetails.HostPorts.ToList(),
                HostEnvironmentStatus = (int)host.HostEnvironmentStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystemType = (int)host.HostOperatingSystemType,
                IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci),
                License = licenseToUse,
                LicenseKeyId = host.LicenseKeyId
            };

            // Credential fields are filled by runtime type: a NetworkCredential also supplies a
            // domain, a UserAccountCredential does not, and a credential of any other type leaves
            // these fields unset. The hypervisor and cluster blocks below follow the same pattern.
            if (host.ManagementServerConnectionDetails.Credentials != null)
            {
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential) host.ManagementServerConnectionDetails.Credentials;
                    brief.ManagementServerCredentialsId = cred.ID;
                    brief.ManagementServerDomain = cred.Domain;
                    brief.ManagementServerUsername = cred.Username;
                    brief.ManagementServerPassword = cred.Password;
                }

                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential) host.ManagementServerConnectionDetails.Credentials;
                    brief.ManagementServerCredentialsId = cred.ID;
                    brief.ManagementServerUsername = cred.Username;
                    brief.ManagementServerPassword = cred.Password;
                }
            }

            if (host.HypervisorConnectionDetails.Credentials != null)
            {
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential) host.HypervisorConnectionDetails.Credentials;
                    brief.HypervisorCredentialsId = cred.ID;
                    brief.HypervisorDomain = cred.Domain;
                    brief.HypervisorUsername = cred.Username;
                    brief.HypervisorPassword = cred.Password;
                }

                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential) host.HypervisorConnectionDetails.Credentials;
                    brief.HypervisorCredentialsId = cred.ID;
                    brief.HypervisorUsername = cred.Username;
                    brief.HypervisorPassword = cred.Password;
                }
            }

            // A clustered host copies its cluster onto brief.Cluster. The name falls back first to
            // the host label and then to the host name; for example, an empty cluster name, an
            // empty label and host name "hv01" give "hv01".
            if (host.Cluster != null)
            {
                brief.Cluster.Id = host.Cluster.ID;
                brief.Cluster.ClusterType = (int) host.Cluster.ClusterType;
                brief.Cluster.ClusterAddress = host.Cluster.ClusterAddress;
                brief.Cluster.ClusterName = !string.IsNullOrEmpty(host.Cluster.ClusterName)
                    ? host.Cluster.ClusterName
                    : string.IsNullOrEmpty(host.HostLabel)
                        ? host.HostName
                        : host.HostLabel;
                brief.Cluster.SsoAddress = host.Cluster.SsoAddress;
                // Null cluster ports become an empty list, matching the connection ports above.
                brief.Cluster.ClusterPorts = host.Cluster.ClusterPorts != null
                    ? host.Cluster.ClusterPorts.ToList()
                    : new List<int>();

                if (host.Cluster.Credentials != null)
                {
                    if (host.Cluster.Credentials is NetworkCredential)
                    {
                        var cred = (NetworkCredential) host.Cluster.Credentials;
                        brief.Cluster.CredentialsId = cred.ID;
                        brief.Cluster.Domain = cred.Domain;
                        brief.Cluster.Username = cred.Username;
                        brief.Cluster.Password = cred.Password;
                    }

                    if (host.Cluster.Credentials is UserAccountCredential)
                    {
                        var cred = (UserAccountCredential) host.Cluster.Credentials;
                        brief.Cluster.CredentialsId = cred.ID;
                        brief.Cluster.Username = cred.Username;
                        brief.Cluster.Password = cred.Password;
                    }
                }
            }
            else
            {
                // A standalone host gets ClusterType.None and its own display name as the cluster
                // name. The Sort overloads rely on ClusterType.None to place such hosts after the
                // cluster groups.
                brief.Cluster.Id = null;
                brief.Cluster.ClusterType = (int) ClusterType.None;
                brief.Cluster.ClusterName = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
            }

            // host.VirtualMachines is enumerated once for Count() and again in the loop; each VM
            // adds its name and one VirtualMachineLicenseBrief.
            brief.VirtualMachineCount = host.VirtualMachines.Count();
            if (brief.VirtualMachineCount > 0)
            {
                foreach (var virtualMachine in host.VirtualMachines)
                {
                    brief.VirtualMachineNames.Add(virtualMachine.VirtualMachineName);

                    // The match uses the VM's own LicenseId, not the host's key, so a VM without
                    // its own id gets MapNull() even when the host is licensed. The details list
                    // is scanned once per VM.
                    var licenseDetailsToUseOnVm = licenseDetails?.FirstOrDefault(w=> !string.IsNullOrWhiteSpace(virtualMachine.LicenseId) && w.LicenseId.Equals(virtualMachine.LicenseId));
                    var licenseToUseOnVm = licenseDetailsToUseOnVm != null ? LicenseMapper.Map(licenseDetailsToUseOnVm,licenseDetailsToUseOnVm.CannotUseLicenseKeyReason) : LicenseMapper.MapNull();

                    brief.VirtualMachineLicenseBrief.Add(new VirtualMachineLicenseBrief {
                        VirtualMachineHostId = host.ID,
                        VirtualMachineId = virtualMachine.ID,
                        VirtualMachineLicenseId = virtualMachine.LicenseId,
                        VirtualMachineName = virtualMachine.VirtualMachineName,
                        License = licenseToUseOnVm
                    });
                }
            }

            return brief;
        }

        /// <summary>
        /// Does the same flattening as the HostBrief overload for the fields HostBase shares, with
        /// the same credential type dispatch, but adds no license, cluster or virtual-machine data.
        /// </summary>
        public static HostBaseBrief Map(HostBase host)
        {
            var brief = new HostBaseBrief
            {
                Id = host.ID,
                HostName = host.HostName,
                HostType = (int) host.HostType,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                UseManagementServerConnection = host.UseManagementServerConnection,
                IsManaged = host.UseManagementServerConnection,
                ClusterId = host.ClusterId,
                HardwareId = host.HardwareId,
                IsLocalHost = host.HostAddress.IsLocalIpAddress(),
                AuthenticationToken = host.AuthenticationToken,
                Authenticated = !string.IsNullOrEmpty(host.AuthenticationToken),
                HasConnectedLocations = host.HasConnectedLocations,
                ManagementServerAddress = host.ManagementServerConnectionDetails.HostAddress,
                ManagementServerSsoAddress = host.ManagementServerConnectionDetails.SsoAddress,
                ManagementServerPorts = host.ManagementServerConnectionDetails.HostPorts == null
                    ? new List<int>()
                    : host.ManagementServerConnectionDetails.HostPorts.ToList(),
                HypervisorAddress = host.HypervisorConnectionDetails.HostAddress,
                HypervisorSsoAddress = host.HypervisorConnectionDetails.SsoAddress,
                HypervisorPorts = host.HypervisorConnectionDetails.HostPorts == null
                    ? new List<int>()
                    : host.HypervisorConnectionDetails.HostPorts.ToList(),
                HostEnvironmentStatus = (int)host.HostEnvironmentStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystemType = (int)host.HostOperatingSystemType,
                IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci)
            };

            if (host.ManagementServerConnectionDetails.Credentials != null)
            {
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential)host.ManagementServerConnectionDetails.Credentials;
                    brief.ManagementServerCredentialsId = cred.ID;
                    brief.ManagementServerDomain = cred.Domain;
                    brief.ManagementServerUsername = cred.Username;
                    brief.ManagementServerPassword = cred.Password;
                }

                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential)host.ManagementServerConnectionDetails.Credentials;
                    brief.ManagementServerCredentialsId = cred.ID;
                    brief.ManagementServerUsername = cred.Username;
                    brief.ManagementServerPassword = cred.Password;
                }
            }

            if (host.HypervisorConnectionDetails.Credentials != null)
            {
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential)host.HypervisorConnectionDetails.Credentials;
                    brief.HypervisorCredentialsId = cred.ID;
                    brief.HypervisorDomain = cred.Domain;
                    brief.HypervisorUsername = cred.Username;
                    brief.HypervisorPassword = cred.Password;
                }

                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential)host.HypervisorConnectionDetails.Credentials;
                    brief.HypervisorCredentialsId = cred.ID;
                    brief.HypervisorUsername = cred.Username;
                    brief.HypervisorPassword = cred.Password;
                }
            }
            

            return brief;
        }

        /// <summary>
        /// Builds the license view for one host. It holds the host's own license plus one entry per
        /// VM from summaryView that has the same HostId and the same ClusterId, sorted by VM name.
        /// </summary>
        public static HostsWithVirtualMachineLicensesBrief MapHostsWithVirtualMachineLicensesBrief(HostBase host,
            IEnumerable<VirtualMachineSummary> summaryView,
            List<LicenseDetails> licenseDetails)
        {
            var brief = new HostsWithVirtualMachineLicensesBrief
            {
                Id = host.ID,
                HostName = host.HostName,
                HostType = (int)host.HostType,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                ClusterId = host.ClusterId
            };

            var noLicenseDefinedForHost = false;
            // Unlike Map(Host, ...), this lookup has no blank-key guard: the first LicenseDetails
            // whose LicenseId equals host.LicenseKeyId wins. A null details list or no match marks
            // the host as unlicensed and gives it MapNull().
            var licenseDetailForThisHost = licenseDetails?.FirstOrDefault(f => f.LicenseId.Equals(host.LicenseKeyId));
            if (licenseDetailForThisHost != null)
            {
                brief.License = LicenseMapper.Map(licenseDetailForThisHost, licenseDetailForThisHost.CannotUseLicenseKeyReason);
            }
            else
            {
                noLicenseDefinedForHost = true;
                brief.License = LicenseMapper.MapNull();
            }

            // The filter is a deferred query, so Count() and the foreach below each enumerate
            // summaryView again.
            var virtualMachinesForTheCurrentHost =
                           summaryView.Where(sw => sw.HostId == host.ID && sw.ClusterId == host.ClusterId);

            if (virtualMachinesForTheCurrentHost.Count() > 0)
            {
                foreach (var virtualMachine in virtualMachinesForTheCurrentHost)
                {
                    // A VM's License has three outcomes. A non-empty VM LicenseId with a details
                    // list supplied is looked up and falls back to MapNull(). A blank VM LicenseId
                    // on an unlicensed host gets MapNull(). In every other case, such as a blank
                    // VM id on a licensed host or a VM id with no details list, License is left
                    // unset.
                    var virtualMachineDetailBrief = 
                        new VirtualMachineLicenseBrief
                    {
                        VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                        VirtualMachineHostId = virtualMachine.HostId,
                        VirtualMachineName = virtualMachine.VirtualMachineName,
                        VirtualMachineClusterId = virtualMachine.ClusterId,
                        VirtualMachineLicenseId = virtualMachine.LicenseId,
                    };

                    //Specific License
                    if (licenseDetails != null
                        && !string.IsNullOrEmpty(virtualMachine.LicenseId))
                    {
                        // A whitespace-only id passes the IsNullOrEmpty test above and is looked
                        // up here like any other id.
                        var licenseForThisVm = licenseDetails.FirstOrDefault(f => f.LicenseId.Equals(virtualMachine.LicenseId));

                        virtualMachineDetailBrief.License = licenseForThisVm != null
                        ? LicenseMapper.Map(licenseForThisVm, licenseForThisVm.CannotUseLicenseKeyReason)
                        : LicenseMapper.MapNull();
                    }
                    else if (string.IsNullOrWhiteSpace(virtualMachine.LicenseId)
                                   && noLicenseDefinedForHost)
                    {
                        virtualMachineDetailBrief.License = LicenseMapper.MapNull();
                    }

                    brief.VirtualMachineLicenseBrief.Add(virtualMachineDetailBrief);
                }

                // Replaces the list with a copy ordered by VM name once all entries have been
                // added.
                brief.VirtualMachineLicenseBrief = brief.VirtualMachineLicenseBrief
                                                .OrderBy(vm => vm.VirtualMachineName).ToList();
            }

            return brief;
        }

        /// <summary>
        /// Maps a backup location's parent host. Its single credential goes into the generic
        /// CredentialsId, Domain, Username and Password fields rather than the management-server or
        /// hypervisor ones, using the same type dispatch as above.
        /// </summary>
        public static HostBrief Map(BackupLocationParentHost host)
        {
            var brief = new HostBrief
            {
                Id = host.ID,
                HostName = host.HostName,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                HostType = (int)host.HostType,
                HostAddress = host.HostAddress,
                IsLocalHost = host.HostAddress.IsLocalIpAddress(),
                AuthenticationToken = host.AuthenticationToken,
                Authenticated = !string.IsNullOrEmpty(host.AuthenticationToken),
                IsAzureStackHci = host.IsAzureStackHci,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId
            };

            if (host.Credentials != null)
            {
                if (host.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential)host.Credentials;
                    brief.CredentialsId = cred.ID;
                    brief.Domain = cred.Domain;
                    brief.Username = cred.Username;
                    brief.Password = cred.Password;
                }

                if (host.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential)host.Credentials;
                    brief.CredentialsId = cred.ID;
                    brief.Username = cred.Username;
                    brief.Password = cred.Password;
                }
            }


            return brief;
        }

        /// <summary>
        /// Rebuilds a BackupLocationParentHost from the generic credential fields of a HostBrief,
        /// reversing Map(BackupLocationParentHost).
        /// </summary>
        public static BackupLocationParentHost MapBackupLocationParentHost(HostBrief hostBrief)
        {
            var parentHost = new BackupLocationParentHost
            {
                ID = hostBrief.Id,
                HostName = hostBrief.HostName,
                HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                HostType = (HostType) hostBrief.HostType,
                HostAddress = hostBrief.HostAddress,
                HostPorts = hostBrief.HostPorts,
                AuthenticationToken = hostBrief.AuthenticationToken,
                ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId,
                IsAzureStackHci = hostBrief.IsAzureStackHci
            };

            // vSphere hosts get a UserAccountCredential when no domain is given and a
            // NetworkCredential otherwise.
            if (parentHost.HostType == HostType.VMWareVSphere)
                parentHost.Credentials = string.IsNullOrEmpty(hostBrief.Domain)
                    ? (Credential) new UserAccountCredential(hostBrief.CredentialsId, hostBrief.Username,
                        hostBrief.Password, HashType.None, 0)
                    : new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password,
                        hostBrief.Domain);
            else
            {
                // Other host types always get a NetworkCredential. An empty domain is replaced by
                // the host name, and that value is written back into the caller's hostBrief; for
                // example, a Hyper-V host "hv01" with an empty Domain leaves hostBrief.Domain as
                // "hv01".
                if (string.IsNullOrEmpty(hostBrief.Domain)) hostBrief.Domain = hostBrief.HostName;
                parentHost.Credentials =
                    new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password,
                        hostBrief.Domain);
            }

            return parentHost;
        }

        /// <summary>
        /// Rebuilds a Host from a HostBrief. The nested initialisers for
        /// ManagementServerConnectionDetails and HypervisorConnectionDetails set properties on the
        /// objects the Host already holds rather than assigning new ones. The management-server
        /// credential is always a UserAccountCredential, so ManagementServerDomain is not carried
        /// over. The hypervisor credential is a UserAccountCredential for vSphere and a
        /// NetworkCredential with HypervisorDomain for any other type.
        /// </summary>
        public static Host MapHost(HostBrief hostBrief)
        {
            return new Host
            {
                ID = hostBrief.Id,
                HostName = hostBrief.HostName,
                HostType = (HostType) hostBrief.HostType,
                HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                ClusterId = hostBrief.ClusterId,
                AuthenticationToken = hostBrief.AuthenticationToken,
                HardwareId = hostBrief.HardwareId,
                HostEnvironmentStatus = (HostEnvironmentStatus) hostBrief.HostEnvironmentStatus,
                UseManagementServerConnection = hostBrief.UseManagementServerConnection,
                Removed = hostBrief.Removed,
                IsAzureStackHci = hostBrief.IsAzureStackHci,
                ManagementServerConnectionDetails =
                {
                    HostAddress = hostBrief.ManagementServerAddress,
                    SsoAddress = hostBrief.ManagementServerSsoAddress,
                    Credentials = new UserAccountCredential(hostBrief.ManagementServerCredentialsId,
                        hostBrief.ManagementServerUsername, hostBrief.ManagementServerPassword, HashType.None, 0),
                    HostPorts = hostBrief.ManagementServerPorts
                },
                HypervisorConnectionDetails =
                {
                    HostAddress = hostBrief.HypervisorAddress,
                    SsoAddress = hostBrief.HypervisorSsoAddress,
                    HostPorts = hostBrief.HypervisorPorts,
                    Credentials = hostBrief.HostType == (int)HostType.VMWareVSphere
                        ? (Credential) new UserAccountCredential(hostBrief.HypervisorCredentialsId,
                            hostBrief.HypervisorUsername, hostBrief.HypervisorPassword, HashType.None, 0)
                        : new NetworkCredential(hostBrief.HypervisorCredentialsId, hostBrief.HypervisorUsername,
                            hostBrief.HypervisorPassword, hostBrief.HypervisorDomain)
                },
                ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId,
                LicenseKeyId = hostBrief.LicenseKeyId,
            };
        }

        /// <summary>
        /// Builds a HostBase from a HostDei's flat address, port and credential fields.
        /// </summary>
        public static HostBase MapHost(HostDei hostDei)
        {
            var hypervisorHost = new HostBase()
            {
                ID = hostDei.Id,
                HostName = hostDei.HostName,
                HostLabel = string.IsNullOrEmpty(hostDei.HostLabel) ? hostDei.HostName : hostDei.HostLabel,
                HostType = hostDei.HostType,
                UseManagementServerConnection = hostDei.UseManagementServerConnection,
                ClusterId = hostDei.ClusterId,
                AuthenticationToken = hostDei.AuthenticationToken,
                Removed = hostDei.Removed,
                ManagedByBackupAgentId = hostDei.ManagedByBackupAgentId,
                HostOperatingSystemType = hostDei.HostOperatingSystem,
                IsAzureStackHci = hostDei.IsAzureStackHci
            };

            // A vSphere host gets hypervisor address, ports and credentials only when it connects
            // directly; with UseManagementServerConnection set, these stay unset here. The
            // credential type follows the domain, as in MapBackupLocationParentHost.
            if (hypervisorHost.HostType == HostType.VMWareVSphere)
            {
                if (hostDei.UseManagementServerConnection == false)
                {
                    hypervisorHost.HypervisorConnectionDetails.HostPorts = hostDei.HostPorts;
                    hypervisorHost.HypervisorConnectionDetails.HostAddress = hostDei.HostAddress;
                    hypervisorHost.HypervisorConnectionDetails.Credentials = string.IsNullOrEmpty(hostDei.Domain)
                        ? (Credential)new UserAccountCredential(
                            hostDei.CredentialsId, hostDei.Username, hostDei.Password, HashType.None, 0)
                        : new NetworkCredential(
                            id: hostDei.CredentialsId, username: hostDei.Username,
                            password: hostDei.Password, domain: hostDei.Domain);
                }
            }
            else
            {
                // For other types the address goes on the host itself rather than on
                // HypervisorConnectionDetails, and ports are not copied. An empty Domain becomes
                // the host name and is written back into hostDei before the NetworkCredential is
                // built.
                hypervisorHost.HostAddress = hostDei.HostAddress;
                if (string.IsNullOrEmpty(hostDei.Domain))
                    hostDei.Domain = hostDei.HostName;

                hypervisorHost.HypervisorConnectionDetails.Credentials = new NetworkCredential(
                    id: hostDei.CredentialsId, username: hostDei.Username, password: hostDei.Password,
                    domain: hostDei.Domain);
            }

            return hypervisorHost;
        }

        /// <summary>
        /// Fills a HostDei from a HostBrief. The target is either a new HostDei or the caller's
        /// initialisedHost, which is then modified in place and returned; fields not assigned below
        /// keep their prior values in that case.
        /// </summary>
        public static HostDei Map(HostBrief hostBrief, HostDei initialisedHost = null)
        {
            var host = new HostDei();

            if (initialisedHost != null) host = initialisedHost;

            // For non-vSphere hosts with an empty Domain, this writes the host name into the input
            // brief's HypervisorDomain. host.Domain is still taken from hostBrief.Domain below.
            if (string.IsNullOrEmpty(hostBrief.Domain) && hostBrief.HostType != (int)HostType.VMWareVSphere)
                hostBrief.HypervisorDomain = hostBrief.HostName;

            host.Id = hostBrief.Id;
            // Name and label fall back to each other, so either one alone fills both; if both are
            // empty, both stay empty.
            host.HostName = string.IsNullOrEmpty(hostBrief.HostName) ? hostBrief.HostLabel : hostBrief.HostName;
            host.HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel;
            host.HostAddress = hostBrief.HostAddress;
            host.HostPorts = hostBrief.HostPorts;
            host.ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId;
            // Direct credentials are copied only for hosts without a management server connection.
            // Otherwise the target keeps whatever credential fields it already had.
            if (!hostBrief.UseManagementServerConnection)
            {
                host.CredentialsId = hostBrief.CredentialsId;
                host.Domain = hostBrief.Domain;
                host.Username = hostBrief.Username;
                host.Password = hostBrief.Password;
            }

            host.HostType = (HostType) hostBrief.HostType;
            // vSphere hosts are marked Up; other types keep their existing AccessibilityStatus.
            if (host.HostType == HostType.VMWareVSphere)
                host.AccessibilityStatus = HostAccessibilityStatus.Up;

            host.ClusterId = hostBrief.ClusterId;
            host.AuthenticationToken = hostBrief.AuthenticationToken;
            host.HardwareId = hostBrief.HardwareId;
            host.UseManagementServerConnection = hostBrief.UseManagementServerConnection;
            host.Removed = hostBrief.Removed;
            host.RestoreOnly = hostBrief.RestoreOnly;
            host.IsAzureStackHci = hostBrief.IsAzureStackHci;
            return host;
        }

        /// <summary>
        /// Returns the icon class name shown in the host grid. Any HostType other than the three
        /// listed throws ArgumentOutOfRangeException, so a new enum member needs a case here.
        /// </summary>
        public static string MapGridIconForType(HostType hostType)
        {
            switch (hostType)
            {
                case HostType.Unknown:
                    return "fa-question";
                case HostType.Hyper_V:
                    return "fa-windows";
                case HostType.VMWareVSphere:
                    return "fo-vmware";
                default:
                    throw new ArgumentOutOfRangeException(nameof(hostType));
            }
        }

        /// <summary>
        /// Maps every host of a cluster to a HostBrief and stamps the cluster's id, address, name
        /// and type on each one.
        /// </summary>
        public static List<HostBrief> MapCluster(HostCluster cluster, NetworkCredential credentials)
        {
            var returnVal = new List<HostBrief>();

            foreach (var host in cluster.Hosts)
            {
                // Hyper-V hosts get the supplied credentials on the cluster's own host objects
                // before mapping, so Map(host) copies them into the hypervisor credential fields.
                // The change stays on those host objects after the call.
                if (host.HostType == HostType.Hyper_V)
                    host.HypervisorConnectionDetails.Credentials = credentials;

                // Called without license details, so the host and each of its VMs get MapNull()
                // licenses.
                var brief = Map(host);
                brief.ClusterId = cluster.ID;

                brief.Cluster.Id = cluster.ID;
                brief.Cluster.ClusterAddress = cluster.ClusterAddress;
                // These values overwrite what Map(host) derived from host.Cluster, including its
                // name fallback, so the brief shows the cluster's name as stored even when it is
                // empty.
                brief.Cluster.ClusterName = cluster.ClusterName;
                brief.Cluster.ClusterType = (int) cluster.ClusterType;
                // The supplied credentials are used only when the cluster has none of its own, and
                // credentials must then be non-null. Otherwise the cluster credential fields keep
                // whatever Map(host) copied from host.Cluster.
                if (cluster.Credentials == null)
                {
                    brief.Cluster.CredentialsId = credentials.ID;
                    brief.Cluster.Domain = credentials.Domain;
                    brief.Cluster.Username = credentials.Username;
                    brief.Cluster.Password = credentials.Password;
                }

                returnVal.Add(brief);
            }

            return returnVal;
        }

        /// <summary>
        /// Unlike the brief mappers, null ClusterPorts stay null here instead of becoming an empty
        /// list.
        /// </summary>
        public static HostClusterDei MapCluster(HostCluster hostCluster)
        {
            var dei = new HostClusterDei
            {
                Id = hostCluster.ID,
                ClusterAddress = hostCluster.ClusterAddress,
                ClusterName = hostCluster.ClusterName,
                ClusterPorts = hostCluster.ClusterPorts != null ? hostCluster.ClusterPorts.ToList() : null,
                ClusterType = hostCluster.ClusterType,
                SsoAddress = hostCluster.SsoAddress
            };

            if (hostCluster.Credentials != null)
            {
                if (hostCluster.Credentials is NetworkCredential)
                {
                    var cred = (NetworkCredential) hostCluster.Credentials;
                    dei.CredentialsId = cred.ID;
                    dei.Domain = cred.Domain;
                    dei.Username = cred.Username;
                    dei.Password = cred.Password;
                }

                if (hostCluster.Credentials is UserAccountCredential)
                {
                    var cred = (UserAccountCredential) hostCluster.Credentials;
                    dei.CredentialsId = cred.ID;
                    dei.Username = cred.Username;
                    dei.Password = cred.Password;
                }
            }

            return dei;
        }

        /// <summary>
        /// A clustered host shows its cluster's name as stored, even if empty. Only a standalone
        /// host falls back to label and then host name, and it gets ClusterType.None so that Sort
        /// places it last.
        /// </summary>
        public static SummaryHostBrief MapSummaryBrief(Host host)
        {
            return new SummaryHostBrief
            {
                Id = host.ID,
                ClusterId = host.ClusterId,
                ClusterName =
                    host.Cluster != null ? host.Cluster.ClusterName : string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                ClusterType =
                    host.Cluster != null ? (int) host.Cluster.ClusterType : (int) ClusterType.None,
                HostAddress = host.HostAddress,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                HostName = host.HostName,
                HostType = (int) host.HostType
            };
        }

        /// <summary>
        /// Only Id and HostName are carried over; every other Host property is left as Host's own
        /// initialisation sets it.
        /// </summary>
        public static Host Map(this HostsWithVirtualMachineLicensesBrief hostsWithVirtualMachineLicensesBrief)
        {
            return new Host
            {
                ID = hostsWithVirtualMachineLicensesBrief.Id,
                HostName = hostsWithVirtualMachineLicensesBrief.HostName,
            };
        }

        /// <summary>
        /// Orders hosts into cluster groups by cluster name, each group ordered by HostLabel,
        /// followed by standalone hosts (ClusterType.None) ordered by HostLabel. Example: Beta/h2,
        /// Alpha/h9, Beta/h1 and standalone h5 and h3 become Alpha/h9, Beta/h1, Beta/h2, h3, h5.
        /// </summary>
        public static List<HostBrief> Sort(List<HostBrief> unsortedList)
        {
            var sorted = new List<HostBrief>();
            // Pre-sorting by cluster name makes the loop reach groups in name order, so groups are
            // appended alphabetically.
            unsortedList = unsortedList.OrderBy(x => x.Cluster.ClusterName).ToList();
            foreach (var item in unsortedList.Where(x => x.Cluster.ClusterType != (int) ClusterType.None))
            {
                var temp = item;
                // Each clustered entry rescans the whole list for entries whose cluster name
                // matches, ignoring case. Equals is called on every entry's ClusterName, so a null
                // name throws NullReferenceException once any clustered entry exists.
                var tempList = unsortedList.Where(x => x.Cluster.ClusterName.Equals(temp.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.HostLabel).ToList();
                // A group is appended only the first time its name is seen, so later members of
                // the same cluster add nothing. The work grows with the square of the list length.
                if (sorted.All(x => !x.Cluster.ClusterName.Equals(temp.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase)))
                    sorted.AddRange(tempList);
            }


            // Standalone hosts come last, in label order.
            var nonClusterhosts =

            unsortedList.Where(x => x.Cluster.ClusterType == (int) ClusterType.None)
            .OrderBy(x => x.HostLabel).ToList();

            sorted.AddRange(nonClusterhosts);

            return sorted;
        }

        /// <summary>
        /// Uses the same ordering as the HostBrief overload, but reads ClusterName and ClusterType
        /// from the summary itself rather than from a nested Cluster.
        /// </summary>
        public static List<SummaryHostBrief> Sort(List<SummaryHostBrief> unsortedList)
        {
            var sorted = new List<SummaryHostBrief>();
            unsortedList = unsortedList.OrderBy(x => x.ClusterName).ToList();
            foreach (var item in unsortedList.Where(x => x.ClusterType != (int) ClusterType.None))
            {
                var temp = item;
                var tempList = unsortedList
                    .Where(x => x.ClusterName.Equals(temp.ClusterName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.HostLabel).ToList();
                if (sorted.All(x => !x.ClusterName.Equals(temp.ClusterName, StringComparison.OrdinalIgnoreCase)))
                    sorted.AddRange(tempList);
            }


            var nonClusterhosts =

                unsortedList.Where(x => x.ClusterType == (int) ClusterType.None)
                    .OrderBy(x => x.HostLabel).ToList();

            sorted.AddRange(nonClusterhosts);

            return sorted;
        }

        /// <summary>
        /// Applies the same cluster-group-then-standalone ordering to replication summaries, with
        /// the same case-insensitive name grouping and null-name precondition.
        /// </summary>
        public static List<SummaryHostReplicationBrief> Sort(List<SummaryHostReplicationBrief> unsortedList)
        {
            var sorted = new List<SummaryHostReplicationBrief>();
            unsortedList = unsortedList.OrderBy(x => x.ClusterName).ToList();
            foreach (var item in unsortedList.Where(x => x.ClusterType != (int) ClusterType.None))
            {
                var tempItem = item;
                var tempList = unsortedList
                    .Where(x => x.ClusterName.Equals(tempItem.ClusterName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.HostLabel).ToList();
                if (sorted.All(x => !x.ClusterName.Equals(tempItem.ClusterName, StringComparison.OrdinalIgnoreCase)))
                    sorted.AddRange(tempList);
            }


            var nonClusterhosts =
                unsortedList.Where(x => x.ClusterType == (int) ClusterType.None)
                    .OrderBy(x => x.HostLabel).ToList();

            sorted.AddRange(nonClusterhosts);

            return sorted;
        }
    }
}
