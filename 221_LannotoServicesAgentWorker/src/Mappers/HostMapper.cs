using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using ParentHostBrief = Lannoto.Contracts.Dto.HostBrief;
using VirtualMachineLicenseBrief = Lannoto.Contracts.Dto.VirtualMachineLicenseBrief;
using HostsWithVirtualMachineLicensesBrief = Lannoto.Contracts.Dto.HostsWithVirtualMachineLicensesBrief;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;


namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// A set of helper methods that map related host and cluster objects to their representative 
    /// container model types for both the store and portal api return types.
    /// </summary>
    public static class HostMapper
    {
        /// <summary>
        /// Extension that flattens a store Host into a HostDei. Scalar fields are copied in the
        /// object initialiser, and the credential fields are filled in afterwards only when the
        /// host's Credentials convert to a non-null credential.
        /// </summary>
        public static HostDei ToHostDei(this Host host)
        {
            // AccessibilityStatus is cast from the store enum to
            // Contracts.Data.Config.HostAccessibilityStatus, which carries the numeric value
            // across, so both enums need matching member values.
            var initialisedHost = new HostDei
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
                AccessibilityStatus = (Contracts.Data.Config.HostAccessibilityStatus)host.HostAccessibiltyStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystem = host.HostOperatingSystemType,
                IsAzureStackHci = host.IsAzureStackHci,
                FleecingStorage = host.FleecingStorage
            };

            // ToCredential produces the object whose Username and Password are passed through
            // ToUnsecureString below; a null result leaves CredentialsId, Username, Password and
            // Domain at their HostDei defaults.
            var credential = host.Credentials
                    .ToCredential();

            // Credentials are applied after the initialiser, so a host with no convertible
            // credential still comes back with every other field set.
            if (credential != null)
            {
                // The id is read from host.Credentials itself, not from the converted credential,
                // while the other three values come from the converted object.
                initialisedHost.CredentialsId = host.Credentials.ID;
                initialisedHost.Username = credential.Username.ToUnsecureString();
                initialisedHost.Password = credential.Password.ToUnsecureString();
                initialisedHost.Domain = credential.Domain;
            }

            return initialisedHost;
        }
        /// <summary>
        /// Copies the cluster id and the virtual machine system id one to one; the list overload
        /// below applies this to each element.
        /// </summary>
        public static ClusterVmIdentifier Map(ClusterVmIdentifierBrief hostVmIdentifierBrief)
        {
            return new ClusterVmIdentifier() { ClusterId = hostVmIdentifierBrief.ClusterId, VirtualMachineSystemId = hostVmIdentifierBrief.VirtualMachineSystemId };
        }
        /// <summary>Mapping the list calls the Map mapper above</summary>
        /// <param name="clusterVmIdentifierBriefs">The cluster vm identifier briefs.</param>
        public static List<ClusterVmIdentifier> Map(List<ClusterVmIdentifierBrief> clusterVmIdentifierBriefs)
        {
            // Select keeps input order, so element n of the result is built from element n of the
            // input.
            return clusterVmIdentifierBriefs.Select(Map).ToList();
        }

        /// <summary>
        /// Maps the container model for the store api type.
        /// </summary>
        /// <param name="host">The host.</param>
        public static HostBrief Map(Host host, List<LicenseDetails> licenseDetails = null)
        {
            //If a valid license was not found, there will be a license record with information related to why the license could not be used
            var licenseForHost = licenseDetails?
                .FirstOrDefault(w => !string.IsNullOrWhiteSpace(host.LicenseKeyId) && w.LicenseId.Equals(host.LicenseKeyId));

            // The host license is the first entry whose LicenseId equals host.LicenseKeyId by
            // ordinal, case-sensitive comparison; a blank LicenseKeyId or a null list never
            // matches and gives LicenseMapper.MapNull(). A matched record is passed to
            // LicenseMapper together with its CannotUseLicenseKeyReason.
            var licenseDetailBrief = licenseForHost != null ? 
                LicenseMapper.Map(licenseForHost, licenseForHost.CannotUseLicenseKeyReason) : 
                LicenseMapper.MapNull();

            // HostLabel falls back to HostName when empty, IsManaged mirrors
            // UseManagementServerConnection, IsLocalHost comes from IsLocalIpAddress on the host
            // address, Authenticated is true only for a non-empty token, and null port lists
            // become empty lists.
            var parentHost = new HostBrief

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
                ManagementServerPorts = host.ManagementServerConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HypervisorAddress = host.HypervisorConnectionDetails.HostAddress,
                HypervisorSsoAddress = host.HypervisorConnectionDetails.SsoAddress,
                HypervisorPorts = host.HypervisorConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HostEnvironmentStatus = (int)host.HostEnvironmentStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystemType = (int)host.HostOperatingSystemType,
                IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci),
                License = licenseDetailBrief,
                LicenseKeyId = host.LicenseKeyId
            };

            // Only NetworkCredential and UserAccountCredential are flattened; a credential of any
            // other class leaves the management-server fields unset. Only the NetworkCredential
            // branch copies a domain. If a credential matched both type tests, the second block
            // would overwrite the id, username and password.
            if (host.ManagementServerConnectionDetails.Credentials != null)
            {
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential customerManagementCredential)
                {

                    parentHost.ManagementServerCredentialsId = customerManagementCredential.ID;
                    parentHost.ManagementServerDomain = customerManagementCredential.Domain;
                    parentHost.ManagementServerUsername = customerManagementCredential.Username;
                    parentHost.ManagementServerPassword = customerManagementCredential.Password;
                }
                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential customerManagementUserCredential)
                {
                    parentHost.ManagementServerCredentialsId = customerManagementUserCredential.ID;
                    parentHost.ManagementServerUsername = customerManagementUserCredential.Username;
                    parentHost.ManagementServerPassword = customerManagementUserCredential.Password;
                }
            }


            // Same two-test flattening for the hypervisor connection, writing the Hypervisor*
            // fields, with the domain set only from a NetworkCredential.
            if (host.HypervisorConnectionDetails.Credentials != null)
            {
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential customerHypervisorCredential)
                {
                    parentHost.HypervisorCredentialsId = customerHypervisorCredential.ID;
                    parentHost.HypervisorDomain = customerHypervisorCredential.Domain;
                    parentHost.HypervisorUsername = customerHypervisorCredential.Username;
                    parentHost.HypervisorPassword = customerHypervisorCredential.Password;
                }
                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential customerHypervisorUserCredential)
                {
                    parentHost.HypervisorCredentialsId = customerHypervisorUserCredential.ID;
                    parentHost.HypervisorUsername = customerHypervisorUserCredential.Username;
                    parentHost.HypervisorPassword = customerHypervisorUserCredential.Password;
                }
            }

            // Cluster values are written into the Cluster object the new brief already holds, so
            // HostBrief has to create it. A cluster with no name takes the host label, or the host
            // name when the label is empty. Null ClusterPorts become an empty list.
            if (host.Cluster != null)
            {
                parentHost.Cluster.Id = host.Cluster.ID;
                parentHost.Cluster.ClusterType = (int)host.Cluster.ClusterType;
                parentHost.Cluster.ClusterAddress = host.Cluster.ClusterAddress;
                parentHost.Cluster.ClusterName = !string.IsNullOrEmpty(host.Cluster.ClusterName) ? host.Cluster.ClusterName :
                    string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
                parentHost.Cluster.SsoAddress = host.Cluster.SsoAddress;
                parentHost.Cluster.ClusterPorts = host.Cluster.ClusterPorts != null ? host.Cluster.ClusterPorts.ToList() : new List<int>();

                // Cluster credentials are flattened with the same two type tests as the connection
                // credentials, including the password.
                if (host.Cluster.Credentials != null)
                {
                    if (host.Cluster.Credentials is NetworkCredential customerClusterCredential)
                    {

                        parentHost.Cluster.CredentialsId = customerClusterCredential.ID;
                        parentHost.Cluster.Domain = customerClusterCredential.Domain;
                        parentHost.Cluster.Username = customerClusterCredential.Username;
                        parentHost.Cluster.Password = customerClusterCredential.Password;
                    }
                    if (host.Cluster.Credentials is UserAccountCredential customerClusterUserCredential)
                    {
                        parentHost.Cluster.CredentialsId = customerClusterUserCredential.ID;
                        parentHost.Cluster.Username = customerClusterUserCredential.Username;
                        parentHost.Cluster.Password = customerClusterUserCredential.Password;
                    }
                }

            }
            else
            {
                // With no cluster, the brief gets a null cluster id, ClusterType.Unknown and the
                // host label or name as cluster name. Sort moves only StandaloneHost entries to
                // the end, so this entry is placed by that name among the cluster groups.
                parentHost.Cluster.Id = null;
                parentHost.Cluster.ClusterType = (int)ClusterType.Unknown;
                parentHost.Cluster.ClusterName = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
            }

            // Count() enumerates VirtualMachines once and the loop enumerates it again. Each VM
            // adds its name and a VirtualMachineLicenseBrief, and its license is looked up like
            // the host's, so a blank VM LicenseId gives MapNull(). Example: a VM with LicenseId
            // "L1" present in licenseDetails and a VM with no id give two briefs, the first mapped
            // from the L1 record and the second from MapNull().
            parentHost.VirtualMachineCount = host.VirtualMachines.Count();
            if (parentHost.VirtualMachineCount > 0)
            {
                foreach (var virtualMachine in host.VirtualMachines)
                {
                    parentHost.VirtualMachineNames.Add(virtualMachine.VirtualMachineName);

                    var vmLicenseDetails = licenseDetails?
                        .FirstOrDefault(w => !string.IsNullOrWhiteSpace(virtualMachine.LicenseId) && w.LicenseId.Equals(virtualMachine.LicenseId));

                    var vmLicenseDetailBrief = vmLicenseDetails != null ? 
                        LicenseMapper.Map(vmLicenseDetails, vmLicenseDetails.CannotUseLicenseKeyReason) : 
                        LicenseMapper.MapNull();

                    parentHost.VirtualMachineLicenseBrief.Add(new VirtualMachineLicenseBrief()
                    {
                        VirtualMachineHostId = host.ID,
                        VirtualMachineId = virtualMachine.ID,
                        VirtualMachineLicenseId = virtualMachine.LicenseId,
                        VirtualMachineName = virtualMachine.VirtualMachineName,
                        License = vmLicenseDetailBrief
                    });

                }

            }
            return parentHost;
        }

        /// <summary>
        /// HostSafeBrief variant of Map(Host) that starts from a HostBase and takes its lookups as
        /// arguments: license details, the known clusters, and a map from host id to that host's
        /// distinct VM license ids. No password field is assigned anywhere in this method. It also
        /// sets HostAccessibilityStatus and FleecingStorage, and it matches the host license
        /// exactly as Map(Host) does.
        /// </summary>
        public static HostSafeBrief Map(
            HostBase host,
            List<LicenseDetails> licenseDetails,
            List<HostCluster> clusters,
            Dictionary<string, HashSet<string>> uniqueVirtualMachineLicenseIdsPerHost)
        {
            var licenseForHost = licenseDetails?
                .FirstOrDefault(w => !string.IsNullOrWhiteSpace(host.LicenseKeyId) && w.LicenseId.Equals(host.LicenseKeyId));

            var licenseDetailBrief = licenseForHost != null ? LicenseMapper.Map(licenseForHost, licenseForHost.CannotUseLicenseKeyReason) : LicenseMapper.MapNull();

            var parentSafeHost = new HostSafeBrief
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
                ManagementServerPorts = host.ManagementServerConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HypervisorAddress = host.HypervisorConnectionDetails.HostAddress,
                HypervisorSsoAddress = host.HypervisorConnectionDetails.SsoAddress,
                HypervisorPorts = host.HypervisorConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HostEnvironmentStatus = (int)host.HostEnvironmentStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystemType = (int)host.HostOperatingSystemType,
                IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci),
                License = licenseDetailBrief,
                LicenseKeyId = host.LicenseKeyId,
                HostAccessibilityStatus = (int)host.HostAccessibiltyStatus,
                FleecingStorage = host.FleecingStorage
            };

            // Credential flattening here copies id, domain and username only; the password is not
            // read.
            if (host.ManagementServerConnectionDetails.Credentials != null)
            {
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential customerManagementCredential)
                {

                    parentSafeHost.ManagementServerCredentialsId = customerManagementCredential.ID;
                    parentSafeHost.ManagementServerDomain = customerManagementCredential.Domain;
                    parentSafeHost.ManagementServerUsername = customerManagementCredential.Username;
                }
                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential customerManagementUserCredential)
                {
                    parentSafeHost.ManagementServerCredentialsId = customerManagementUserCredential.ID;
                    parentSafeHost.ManagementServerUsername = customerManagementUserCredential.Username;
                }
            }


            // Same as the management block for the hypervisor connection: id, username and, for a
            // NetworkCredential, domain.
            if (host.HypervisorConnectionDetails.Credentials != null)
            {
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential customerHypervisorCredential)
                {
                    parentSafeHost.HypervisorCredentialsId = customerHypervisorCredential.ID;
                    parentSafeHost.HypervisorDomain = customerHypervisorCredential.Domain;
                    parentSafeHost.HypervisorUsername = customerHypervisorCredential.Username;
                }
                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential customerHypervisorUserCredential)
                {
                    parentSafeHost.HypervisorCredentialsId = customerHypervisorUserCredential.ID;
                    parentSafeHost.HypervisorUsername = customerHypervisorUserCredential.Username;
                }
            }

            // The cluster is chosen by string.Equals between host.ClusterId and each cluster ID,
            // an ordinal, case-sensitive match in which a null ClusterId matches a cluster whose
            // ID is also null. With no match the host takes the Unknown branch below. Name
            // fallback and port handling follow Map(Host).
            var cluster = clusters.FirstOrDefault(f => string.Equals(host.ClusterId, f.ID)); 

            if (cluster != null)
            {
                parentSafeHost.Cluster.Id = cluster.ID;
                parentSafeHost.Cluster.ClusterType = (int)cluster.ClusterType;
                parentSafeHost.Cluster.ClusterAddress = cluster.ClusterAddress;
                parentSafeHost.Cluster.ClusterName = !string.IsNullOrEmpty(cluster.ClusterName) ? cluster.ClusterName :
                    string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
                parentSafeHost.Cluster.SsoAddress = cluster.SsoAddress;
                parentSafeHost.Cluster.ClusterPorts = cluster.ClusterPorts != null ? cluster.ClusterPorts.ToList() : new List<int>();

                // Only the cluster credential id is copied; the cluster's username, domain and
                // password are not.
                if (cluster.Credentials != null)
                {
                    parentSafeHost.Cluster.CredentialsId = cluster.Credentials.ID;
                }

            }
            else
            {
                parentSafeHost.Cluster.Id = null;
                parentSafeHost.Cluster.ClusterType = (int)ClusterType.Unknown;
                parentSafeHost.Cluster.ClusterName = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
            }

            // Each distinct license id recorded for this host yields one license brief, in the
            // HashSet's enumeration order, which is not defined. An id absent from licenseDetails,
            // or a null licenseDetails, yields MapNull(). A host with no entry in the dictionary
            // leaves VirtualMachineLicenseBrief as the new brief created it.
            if (uniqueVirtualMachineLicenseIdsPerHost.ContainsKey(host.ID))
            {
                foreach (var virtualMachineLicenseKey in uniqueVirtualMachineLicenseIdsPerHost[host.ID])
                {

                    // Unlike the host lookup, this one has no blank check, because the ids come
                    // from the per-host set rather than from individual virtual machines.
                    var vmLicenseDetails = licenseDetails?
                        .FirstOrDefault(w => w.LicenseId.Equals(virtualMachineLicenseKey));

                    var vmLicenseDetailBrief = vmLicenseDetails != null ? 
                        LicenseMapper.Map(vmLicenseDetails, vmLicenseDetails.CannotUseLicenseKeyReason) : 
                        LicenseMapper.MapNull();

                    // The mapped license itself is appended, with no VM id or name, so the list
                    // holds one license brief per distinct id.
                    parentSafeHost.VirtualMachineLicenseBrief.Add(vmLicenseDetailBrief);
                }

            }
            return parentSafeHost;
        }

        /// <summary>
        /// Builds only the shared base fields of a host brief, with no license, cluster or virtual
        /// machine data. Credentials, including passwords, are flattened with the same two type
        /// tests as Map(Host).
        /// </summary>
        public static HostBaseBrief Map(HostBase host)
        {
            var hostBaseBrief = new HostBaseBrief()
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
                ManagementServerPorts = host.ManagementServerConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HypervisorAddress = host.HypervisorConnectionDetails.HostAddress,
                HypervisorSsoAddress = host.HypervisorConnectionDetails.SsoAddress,
                HypervisorPorts = host.HypervisorConnectionDetails.HostPorts?.ToList() ?? new List<int>(),
                HostEnvironmentStatus = (int)host.HostEnvironmentStatus,
                Removed = host.Removed,
                MaxConcurrency = host.MaxConcurrency,
                MaxOffsiteConcurrency = host.MaxOffsiteConcurrency,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                RestoreOnly = host.RestoreOnly,
                HostOperatingSystemType = (int)host.HostOperatingSystemType,
                IsAzureStackHci = Convert.ToBoolean(host.IsAzureStackHci)
            };


            // A NetworkCredential supplies a domain; a UserAccountCredential leaves
            // ManagementServerDomain unset. The same split applies to the hypervisor block below.
            if (host.ManagementServerConnectionDetails.Credentials != null)
            {
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential credentials)
                {
                    hostBaseBrief.ManagementServerCredentialsId = credentials.ID;
                    hostBaseBrief.ManagementServerDomain = credentials.Domain;
                    hostBaseBrief.ManagementServerUsername = credentials.Username;
                    hostBaseBrief.ManagementServerPassword = credentials.Password;
                }
                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential userCredentials)
                {
                    hostBaseBrief.ManagementServerCredentialsId = userCredentials.ID;
                    hostBaseBrief.ManagementServerUsername = userCredentials.Username;
                    hostBaseBrief.ManagementServerPassword = userCredentials.Password;
                }
            }

            if (host.HypervisorConnectionDetails.Credentials != null)
            {
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential credentials)
                {
                    hostBaseBrief.HypervisorCredentialsId = credentials.ID;
                    hostBaseBrief.HypervisorDomain = credentials.Domain;
                    hostBaseBrief.HypervisorUsername = credentials.Username;
                    hostBaseBrief.HypervisorPassword = credentials.Password;
                }
                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential userCredentials)
                {
                    hostBaseBrief.HypervisorCredentialsId = userCredentials.ID;
                    hostBaseBrief.HypervisorUsername = userCredentials.Username;
                    hostBaseBrief.HypervisorPassword = userCredentials.Password;
                }
            }

            return hostBaseBrief;
        }

        /// <summary>
        /// Builds a per-host license view: the host's own license, plus one entry for each virtual
        /// machine summary that belongs to this host and cluster, sorted by VM name.
        /// </summary>
        public static HostsWithVirtualMachineLicensesBrief MapHostsWithVirtualMachineLicensesBrief(
            HostBase host,
            IEnumerable<VirtualMachineSummary> summaryView,
            List<LicenseDetails> licenseDetails)
        {
            var hostsWithVirtualMachineLicensesBrief = new HostsWithVirtualMachineLicensesBrief()
            {
                Id = host.ID,
                HostName = host.HostName,
                HostType = (int)host.HostType,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                ClusterId = host.ClusterId
            };

            var licenseAvailable = false;
            // This host lookup has no blank check. A null LicenseKeyId never equals a record id,
            // so it gives MapNull(), but an empty string matches a record whose LicenseId is also
            // empty.
            var licenseDetail = licenseDetails?
                .FirstOrDefault(f => f.LicenseId.Equals(host.LicenseKeyId));
            var licenseResult = licenseDetail != null ? 
                LicenseMapper.Map(licenseDetail, licenseDetail.CannotUseLicenseKeyReason) : 
                LicenseMapper.MapNull();
            licenseAvailable = licenseDetail == null;

            hostsWithVirtualMachineLicensesBrief.License = licenseResult;

            // Summaries are kept only when both HostId and ClusterId equal the host's, using
            // string ==, so two null cluster ids also match. The query is deferred and is
            // evaluated twice, once by Count() and once by the loop.
            var virtualMachine = summaryView.Where(sw => sw.HostId == host.ID && sw.ClusterId == host.ClusterId);
            if (virtualMachine.Count() > 0)
            {
                foreach (var virtualMachineLicense in virtualMachine)
                {
                    // Identity and license id are copied from the summary; License is set in the
                    // branches below.
                    var virtualMachineLicenseBrief = new VirtualMachineLicenseBrief()
                    {
                        VirtualMachineSystemId = virtualMachineLicense.VirtualMachineSystemId,
                        VirtualMachineHostId = virtualMachineLicense.HostId,
                        VirtualMachineName = virtualMachineLicense.VirtualMachineName,
                        VirtualMachineClusterId = virtualMachineLicense.ClusterId,
                        VirtualMachineLicenseId = virtualMachineLicense.LicenseId
                    };

                    // There are three outcomes per VM. A non-empty LicenseId with a license list
                    // gets the looked-up license or MapNull(). A blank id with licenseAvailable
                    // true gets MapNull(). Otherwise License keeps the value the new brief was
                    // created with. The first test uses IsNullOrEmpty and the second
                    // IsNullOrWhiteSpace, so a whitespace-only id with a list takes the first
                    // branch and is looked up.
                    if (licenseDetails != null &&
                        !string.IsNullOrEmpty(virtualMachineLicense.LicenseId))
                    {
                        var details = licenseDetails.FirstOrDefault(f => f.LicenseId.Equals(virtualMachineLicense.LicenseId));
                        var result = details != null ? 
                            LicenseMapper.Map(details, details.CannotUseLicenseKeyReason) : 
                            LicenseMapper.MapNull();

                        virtualMachineLicenseBrief.License = result;
                    }
                    else if (string.IsNullOrWhiteSpace(virtualMachineLicense.LicenseId) && licenseAvailable)
                    {
                        virtualMachineLicenseBrief.License = LicenseMapper.MapNull();
                    }

                    hostsWithVirtualMachineLicensesBrief.VirtualMachineLicenseBrief.Add(virtualMachineLicenseBrief);
                }

                // Sorting runs after all entries are added. It replaces the list with a new one
                // ordered by VirtualMachineName using the default string comparer. With no
                // matching summaries the list is not touched.
                hostsWithVirtualMachineLicensesBrief.VirtualMachineLicenseBrief = hostsWithVirtualMachineLicensesBrief
                    .VirtualMachineLicenseBrief
                    .OrderBy(vm => vm.VirtualMachineName)
                    .ToList();
            }

            return hostsWithVirtualMachineLicensesBrief;
        }

        /// <summary>
        /// Maps a backup location's parent host to the HostBrief DTO (aliased ParentHostBrief). Its
        /// single Credentials is flattened with the same two type tests, and only a
        /// NetworkCredential carries a domain.
        /// </summary>
        public static ParentHostBrief Map(BackupLocationParentHost host)
        {
            var parentHost = new ParentHostBrief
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
                if (host.Credentials is NetworkCredential credentials)
                {
                    parentHost.CredentialsId = credentials.ID;
                    parentHost.Domain = credentials.Domain;
                    parentHost.Username = credentials.Username;
                    parentHost.Password = credentials.Password;
                }
                if (host.Credentials is UserAccountCredential userCredentials)
                {
                    parentHost.CredentialsId = userCredentials.ID;
                    parentHost.Username = userCredentials.Username;
                    parentHost.Password = userCredentials.Password;
                }
            }

            return parentHost;
        }

        /// <summary>
        /// Reverse of the previous mapping. For VMware hosts an empty domain selects
        /// UserAccountCredential and a non-empty one NetworkCredential; every other host type gets
        /// a NetworkCredential. The label falls back to the name.
        /// </summary>
        public static BackupLocationParentHost MapBackupLocationParentHost(ParentHostBrief hostBrief)
        {
            var hostsParent = new BackupLocationParentHost
            {
                ID = hostBrief.Id,
                HostName = hostBrief.HostName,
                HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                HostType = (HostType)hostBrief.HostType,
                HostAddress = hostBrief.HostAddress,
                HostPorts = hostBrief.HostPorts,
                AuthenticationToken = hostBrief.AuthenticationToken,
                ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId,
                IsAzureStackHci = hostBrief.IsAzureStackHci
            };
            if (hostsParent.HostType == HostType.VMWare)
            {
                hostsParent.Credentials = string.IsNullOrEmpty(hostBrief.Domain)
                    ? (Credential)new UserAccountCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password)
                    : new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password, hostBrief.Domain);
            }
            else
            {
                // When no domain is given, the host name is written into hostBrief.Domain itself,
                // so the caller's brief changes as well. Example: HostName "hv01" with an empty
                // Domain gives a NetworkCredential whose domain is "hv01".
                if (string.IsNullOrEmpty(hostBrief.Domain))
                {
                    hostBrief.Domain = hostBrief.HostName;
                }
                hostsParent.Credentials = new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password, hostBrief.Domain);
            }


            return hostsParent;
        }

        /// <summary>
        /// Rebuilds a HostBase from a HostBaseBrief. The nested initialisers without new assign
        /// into the connection-detail objects HostBase already holds, so HostBase has to create
        /// them. The management credential is always a UserAccountCredential, so
        /// ManagementServerDomain is not carried over. The hypervisor credential is a
        /// UserAccountCredential for VMware and a NetworkCredential with HypervisorDomain
        /// otherwise. Properties not listed, such as the concurrency limits and
        /// HostOperatingSystemType, keep HostBase's defaults.
        /// </summary>
        public static HostBase MapHost(HostBaseBrief hostBrief)
        {
            return new HostBase
            {
                ID = hostBrief.Id,
                HostName = hostBrief.HostName,
                HostType = (HostType)hostBrief.HostType,
                HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                ClusterId = hostBrief.ClusterId,
                AuthenticationToken = hostBrief.AuthenticationToken,
                HardwareId = hostBrief.HardwareId,
                HostEnvironmentStatus = (HostEnvironmentStatus)hostBrief.HostEnvironmentStatus,
                UseManagementServerConnection = hostBrief.UseManagementServerConnection,
                Removed = hostBrief.Removed,
                IsAzureStackHci = hostBrief.IsAzureStackHci,
                ManagementServerConnectionDetails =
                {
                    HostAddress = hostBrief.ManagementServerAddress,
                    SsoAddress = hostBrief.ManagementServerSsoAddress,
                    Credentials = new UserAccountCredential(hostBrief.ManagementServerCredentialsId, hostBrief.ManagementServerUsername, hostBrief.ManagementServerPassword),
                    HostPorts = hostBrief.ManagementServerPorts
                },
                HypervisorConnectionDetails =
                {
                    HostAddress = hostBrief.HypervisorAddress,
                    SsoAddress = hostBrief.HypervisorSsoAddress,
                    HostPorts = hostBrief.HypervisorPorts,
                    Credentials = hostBrief.HostType == (int)HostType.VMWare ? new UserAccountCredential(hostBrief.HypervisorCredentialsId, hostBrief.HypervisorUsername, hostBrief.HypervisorPassword)
                    : (Credential)new NetworkCredential(hostBrief.HypervisorCredentialsId, hostBrief.HypervisorUsername, hostBrief.HypervisorPassword, hostBrief.HypervisorDomain)
                },
                ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId,
                LicenseKeyId = hostBrief.LicenseKeyId,
                FleecingStorage = hostBrief.FleecingStorage
                
            };



        }

        /// <summary>
        /// Rebuilds a HostBase from a HostDei. For VMware, the flat address, ports and credential
        /// go to HypervisorConnectionDetails only when no management-server connection is used;
        /// otherwise the hypervisor details and HostAddress are left as HostBase created them.
        /// Other host types set HostAddress and always get a NetworkCredential on the hypervisor
        /// connection, but their HostPorts are not copied.
        /// </summary>
        public static HostBase MapHost(HostDei hostDei)
        {
            var hostBase = new HostBase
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
                IsAzureStackHci = hostDei.IsAzureStackHci,
                FleecingStorage = hostDei.FleecingStorage
            };
            if (hostBase.HostType == HostType.VMWare)
            {
                if (!hostDei.UseManagementServerConnection)
                {
                    hostBase.HypervisorConnectionDetails.HostPorts = hostDei.HostPorts;
                    hostBase.HypervisorConnectionDetails.HostAddress = hostDei.HostAddress;
                    // The domain decides the credential class: an empty one gives a
                    // UserAccountCredential with no domain, and a non-empty one gives a
                    // NetworkCredential.
                    hostBase.HypervisorConnectionDetails.Credentials = string.IsNullOrEmpty(hostDei.Domain)
                        ? (Credential)new UserAccountCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password)
                        : new NetworkCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password, hostDei.Domain);
                }
            }
            else
            {
                hostBase.HostAddress = hostDei.HostAddress;
                // As in MapBackupLocationParentHost, an empty domain is replaced by the host name
                // on the caller's HostDei before the credential is built, so the input object is
                // changed.
                if (string.IsNullOrEmpty(hostDei.Domain))
                {
                    hostDei.Domain = hostDei.HostName;
                }
                hostBase.HypervisorConnectionDetails.Credentials = new NetworkCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password, hostDei.Domain);
            }

            return hostBase;
        }

        /// <summary>
        /// Maps the container model for the portal type.
        /// </summary>
        /// <param name="hostBrief">the host brief.</param>
        public static HostDei Map(HostBrief hostBrief, HostDei initialisedHost = null)
        {
            // When initialisedHost is given, it is updated in place and returned, so any field
            // this method does not assign keeps its previous value. Otherwise a fresh HostDei is
            // filled.
            var host = new HostDei();

            if (initialisedHost != null)
            {
                host = initialisedHost;
            }

            if (string.IsNullOrEmpty(hostBrief.Domain) && hostBrief.HostType != (int)HostType.VMWare)
            {
                hostBrief.HypervisorDomain = hostBrief.HostName;
            }

            // The Proxmox file path is copied only for Proxmox hosts with a non-empty path, so an
            // empty path never clears one already on initialisedHost.
            if (!string.IsNullOrEmpty(hostBrief.ProxmoxFilePath) && hostBrief.HostType == (int)HostType.Proxmox)
            {
                host.ProxmoxFilePath = hostBrief.ProxmoxFilePath;
            }

            host.Id = hostBrief.Id;
            // Name and label fall back to each other. HostName "" with HostLabel "Lab" gives both
            // as "Lab", and HostName "h1" with no label gives both as "h1".
            host.HostName = string.IsNullOrEmpty(hostBrief.HostName) ? hostBrief.HostLabel : hostBrief.HostName;
            host.HostLabel = string.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel;
            host.HostAddress = hostBrief.HostAddress;
            host.HostPorts = hostBrief.HostPorts;
            host.ManagedByBackupAgentId = hostBrief.ManagedByBackupAgentId;

            // Direct credentials are copied only for hosts without a management-server connection.
            // With one, a supplied initialisedHost keeps its earlier credential fields and a new
            // HostDei keeps its defaults.
            if (!hostBrief.UseManagementServerConnection)
            {
                host.CredentialsId = hostBrief.CredentialsId;
                host.Domain = hostBrief.Domain;
                host.Username = hostBrief.Username;
                host.Password = hostBrief.Password;
            }

            // The int is cast to HostType with no range check. Only VMware and Proxmox hosts are
            // marked Connected here; other types keep whatever AccessibilityStatus the target
            // already had.
            host.HostType = (HostType)hostBrief.HostType;
            if (host.HostType == HostType.VMWare || host.HostType == HostType.Proxmox)
            {
                host.AccessibilityStatus = Contracts.Data.Config.HostAccessibilityStatus.Connected;
            }

            host.ClusterId = hostBrief.ClusterId;
            host.AuthenticationToken = hostBrief.AuthenticationToken;
            // FleecingStorage is taken only for Proxmox hosts; for others, a supplied
            // initialisedHost keeps its value.
            if (hostBrief.HostType == (int)HostType.Proxmox)
            {
                host.FleecingStorage = hostBrief.FleecingStorage;
            }
            host.HardwareId = hostBrief.HardwareId;
            host.UseManagementServerConnection = hostBrief.UseManagementServerConnection;

            host.Removed = hostBrief.Removed;
            host.RestoreOnly = hostBrief.RestoreOnly;
            host.IsAzureStackHci = hostBrief.IsAzureStackHci;
            return host;
        }

        /// <summary>
        /// Returns a fixed icon class name for each of the five listed host types. Any other
        /// HostType value, including an unnamed number cast into the enum, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string MapGridIconForType(HostType hostType)
        {
            switch (hostType)
            {
                case HostType.Unknown:
                    return "fa-question";
                case HostType.Windows:
                    return "fa-windows";
                case HostType.VMWare:
                    return "fo-vmware";
                case HostType.AzureStorage:
                    return "fa-hdd-o";
                case HostType.Proxmox:
                    return "fon-proxmox";
                default:
                    throw new ArgumentOutOfRangeException(nameof(hostType));
            }
        }




        /// <summary>
        /// Takes in the container model for the store and expands the clusteer containing its hosts to their relevant container model for the api. Then applies 
        /// credentials to each host if necessary
        /// </summary>
        /// <param name="cluster">The cluster.</param>
        /// <param name="credentials">The credentials.</param>
        public static List<ParentHostBrief> MapCluster(
            HostCluster cluster, NetworkCredential credentials)
        {
            // Produces one brief per host in the cluster by calling Map(Host) without license
            // details. Every brief's License therefore comes from MapNull(), and so does each VM
            // license entry.
            var hostReports = new List<ParentHostBrief>();

            foreach (Host subHost in cluster.Hosts)
            {

                //Only apply cluster credential if the sub host is HyperV
                if (subHost.HostType == HostType.Windows)
                {
                    // The shared credential is assigned onto the sub-host itself, so Windows hosts
                    // in the caller's cluster keep it after this call. Map(subHost) then flattens
                    // it into the Hypervisor* fields. Other host types keep their own credential.
                    subHost.HypervisorConnectionDetails.Credentials = credentials;
                }

                // Map reads subHost.Cluster for its cluster block. The lines that follow overwrite
                // id, address, name and type from the cluster argument, taking the name as stored
                // without Map's label fallback. SsoAddress and ClusterPorts stay as Map set them.
                var subHostReport = Map(subHost);
                subHostReport.ClusterId = cluster.ID;

                subHostReport.Cluster.Id = cluster.ID;
                subHostReport.Cluster.ClusterAddress = cluster.ClusterAddress;
                subHostReport.Cluster.ClusterName = cluster.ClusterName;
                subHostReport.Cluster.ClusterType = (int) cluster.ClusterType;

                // The supplied credential fills the cluster credential fields only when the
                // cluster has none of its own. Otherwise, whatever Map(subHost) wrote from the
                // sub-host's Cluster remains.
                if (cluster.Credentials == null)
                {
                    subHostReport.Cluster.CredentialsId = credentials.ID;
                    subHostReport.Cluster.Domain = credentials.Domain;
                    subHostReport.Cluster.Username = credentials.Username;
                    subHostReport.Cluster.Password = credentials.Password;
                }

                hostReports.Add(subHostReport);
            }
            return hostReports;
        }

        /// <summary>
        /// Flattens a cluster into HostClusterDei. Unlike the host brief mappers, null ClusterPorts
        /// stay null rather than becoming an empty list.
        /// </summary>
        public static HostClusterDei MapCluster(HostCluster hostCluster)
        {
            HostClusterDei clusterDei = new HostClusterDei
            {
                Id = hostCluster.ID,
                ClusterAddress = hostCluster.ClusterAddress,
                ClusterName = hostCluster.ClusterName,
                ClusterPorts = hostCluster.ClusterPorts != null ? hostCluster.ClusterPorts.ToList() : null,
                ClusterType = hostCluster.ClusterType,
                SsoAddress = hostCluster.SsoAddress

            };

            // Credentials use the same two type tests as the host mappers; only a
            // NetworkCredential supplies a domain, and other credential classes leave every
            // credential field unset.
            if (hostCluster.Credentials != null)
            {
                if (hostCluster.Credentials is NetworkCredential networkCred)
                {
                    clusterDei.CredentialsId = networkCred.ID;
                    clusterDei.Domain = networkCred.Domain;
                    clusterDei.Username = networkCred.Username;
                    clusterDei.Password = networkCred.Password;
                }

                if (hostCluster.Credentials is UserAccountCredential accountCred)
                {
                    clusterDei.CredentialsId = accountCred.ID;
                    clusterDei.Username = accountCred.Username;
                    clusterDei.Password = accountCred.Password;
                }
            }

            return clusterDei;
        }





        /// <summary>
        /// Maps the summary brief.
        /// </summary>
        /// <param name="host">The host.</param>
        public static SummaryHostBrief MapSummaryBrief(Host host)
        {

            // Builds a short summary of a host. With a cluster, its name is used as stored, even
            // when empty. Without one, the label or host name stands in and the type is
            // ClusterType.Unknown.
            return new SummaryHostBrief
            {
                Id = host.ID,
                ClusterId = host.ClusterId,
                ClusterName = host.Cluster != null ? host.Cluster.ClusterName : String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                ClusterType = host.Cluster != null ? (int)host.Cluster.ClusterType : (int)ClusterType.Unknown,
                HostAddress = host.HostAddress,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                HostName = host.HostName,
                HostType = (int)host.HostType
            };
        }

        /// <summary>
        /// Extension that builds a Host carrying only Id and HostName from the brief; every other
        /// Host property keeps its default.
        /// </summary>
        public static Host Map(this HostsWithVirtualMachineLicensesBrief hostsWithVirtualMachineLicensesBrief)
        {
            return new Host
            {
                ID = hostsWithVirtualMachineLicensesBrief.Id,
                HostName = hostsWithVirtualMachineLicensesBrief.HostName
            };
        }


        /// <summary>
        /// Sorts a list of host briefs into alphabetical order with respect to host label
        /// and cluster type. Stand alone type hosts are sorted according to host labels 
        /// and held at the bottom of the rendered list while cluster type hosts are sorted according
        /// to the label of the cluster. Any nested hosts within a cluster are then sorted 
        /// alphabetically according to their host label and stored directly after their cluster
        /// in the list.
        /// </summary>
        /// <param name="unsortedList">  unsorted list of host briefs </param>
        /// <returns> a sorted list of host briefs</returns>
        public static List<ParentHostBrief> Sort(List<ParentHostBrief> unsortedList)
        {
            // Groups briefs by cluster name. The list is first ordered by ClusterName with the
            // default comparer. Each non-standalone entry then pulls in every entry whose cluster
            // name matches it case-insensitively, ordered by HostLabel, and the All check adds
            // each group only the first time its name is met. Example: (C1,"b"), (C0,"x"),
            // (C1,"a") and a standalone "s" come out as C0:x, C1:a, C1:b, s.
            var sortedList = new List<ParentHostBrief>();
            // Reassigning the parameter to an ordered copy leaves the caller's list unchanged;
            // later steps read only the copy.
            unsortedList = unsortedList.OrderBy(x => x.Cluster.ClusterName).ToList();

            foreach (var item in unsortedList.Where(x => x.Cluster.ClusterType != (int)ClusterType.StandaloneHost))
            {
                var currentEntry = item;
                var sortedNestedHostList =
                    unsortedList.Where(x => x.Cluster.ClusterName.Equals(currentEntry.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.HostLabel).ToList();
                // The case-insensitive check treats names differing only in case as one group, so
                // "Prod" and "prod" entries are added together the first time either is met.
                if (sortedList.All(x => !x.Cluster.ClusterName.Equals(currentEntry.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase)))
                {
                    sortedList.AddRange(sortedNestedHostList);
                }
            }

            // Standalone hosts are ordered by HostLabel alone and always come after every cluster
            // group.
            var hostList = unsortedList.Where(x => x.Cluster.ClusterType == (int)ClusterType.StandaloneHost).OrderBy(x => x.HostLabel).ToList();
            sortedList.AddRange(hostList);

            return sortedList;
        }


        /// <summary>
        /// Sorts a list of summary host briefs into alphabetical order with respect to host label
        /// and cluster type. Stand alone type hosts are sorted according to host labels 
        /// and held at the bottom of the rendered list while cluster type hosts are sorted according
        /// to the label of the cluster. Any nested hosts within a cluster are then sorted 
        /// alphabetically according to their host label and stored directly after their cluster
        /// in the list.
        /// </summary>
        /// <param name="unsortedList">  unsorted list of summary host briefs </param>
        /// <returns> a sorted list of summary host briefs</returns>
        public static List<SummaryHostBrief> Sort(List<SummaryHostBrief> unsortedList)
        {
            // Same grouping as the HostBrief overload, reading the flat ClusterName, ClusterType
            // and HostLabel of SummaryHostBrief. Entries go to the end only when their type is
            // StandaloneHost, so summaries from MapSummaryBrief without a cluster are placed by
            // their own name.
            var sortedList = new List<SummaryHostBrief>();
            unsortedList = unsortedList.OrderBy(x => x.ClusterName).ToList();

            foreach (var item in unsortedList.Where(x => x.ClusterType != (int)ClusterType.StandaloneHost))
            {
                var currentEntry = item;
                var sortedNestedHostList =
                    unsortedList.Where(x => x.ClusterName.Equals(currentEntry.ClusterName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.HostLabel).ToList();

                if (sortedList.All(x => !x.ClusterName.Equals(currentEntry.ClusterName, StringComparison.OrdinalIgnoreCase)))
                {
                    sortedList.AddRange(sortedNestedHostList);
                }
            }

            // Standalone summaries are appended last, ordered by HostLabel with the default
            // comparer.
            var hostList = unsortedList.Where(x => x.ClusterType == (int)ClusterType.StandaloneHost).OrderBy(x => x.HostLabel).ToList();
            sortedList.AddRange(hostList);

            return sortedList;
        }

        /// <summary>
        /// Sorts a list of summary host replication briefs into alphabetical order with respect to host label
        /// and cluster type. Stand alone type hosts are sorted according to host labels 
        /// and held at the bottom of the rendered list while cluster type hosts are sorted according
        /// to the label of the cluster. Any nested hosts within a cluster are then sorted 
        /// alphabetically according to their host label and stored directly after their cluster
        /// in the list.
        /// </summary>
        /// <param name="unsortedList">  unsorted list of summary host replication briefs </param>
        /// <returns> a sorted list of summary host replication briefs</returns>
        public static List<SummaryHostReplicationBrief> Sort(List<SummaryHostReplicationBrief> unsortedList)
        {
            // Same algorithm for SummaryHostReplicationBrief. The three Sort overloads differ only
            // in where ClusterName and ClusterType are read, so a change to the ordering rule has
            // to be made in each of them.
            var sortedList = new List<SummaryHostReplicationBrief>();
            unsortedList = unsortedList.OrderBy(x => x.ClusterName).ToList();

            foreach (var item in unsortedList.Where(x => x.ClusterType != (int)ClusterType.StandaloneHost))
            {
                var currentEntry = item;
                var sortedNestedHostList =
                    unsortedList.Where(x => x.ClusterName.Equals(currentEntry.ClusterName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.HostLabel).ToList();

                if (sortedList.All(x => !x.ClusterName.Equals(currentEntry.ClusterName, StringComparison.OrdinalIgnoreCase)))
                {
                    sortedList.AddRange(sortedNestedHostList);
                }
            }

            // Replication entries of type StandaloneHost are appended last, ordered by HostLabel,
            // after all cluster groups.
            var hostList = unsortedList.Where(x => x.ClusterType == (int)ClusterType.StandaloneHost).OrderBy(x => x.HostLabel).ToList();
            sortedList.AddRange(hostList);

            return sortedList;
        }


    }
}
