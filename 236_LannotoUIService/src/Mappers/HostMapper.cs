/*
 * Converts host, cluster and virtual-machine identifier data between the stored contract types
 * (Host, HostCluster, BackupLocationParentHost, HostDei, HostClusterDei) and the DTOs used by the
 * UI (HostBrief, SummaryHostBrief, ClusterVmIdentifier), and orders lists of those DTOs for
 * display. Outbound mappers flatten connection details and typed credential objects into plain ID,
 * domain, username and password fields. Inbound mappers rebuild credential objects from those
 * fields, choosing the credential type from the host type or from whether a domain is present.
 * Display labels fall back to the host name when the label is empty, in both directions. The class
 * holds no fields, but several methods write into the objects they are given, such as the brief's
 * domain, the hosts of a cluster or a supplied HostDei.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers {
    public static class HostMapper {
        /// <summary>
        /// Copies the two identifying fields into a new identifier; the argument is read without a
        /// null check, so a null brief throws a NullReferenceException.
        /// </summary>
        public static ClusterVmIdentifier Map(ClusterVmIdentifierBrief hostVmIdentifierBrief) {
            ClusterVmIdentifier map = new ClusterVmIdentifier {
                                                              ClusterId              = hostVmIdentifierBrief.ClusterId,
                                                              VirtualMachineSystemId = hostVmIdentifierBrief.VirtualMachineSystemId,
                                                          };
            return map;
        }

        /// <summary>
        /// Maps a list of <see cref="ClusterVmIdentifierBrief"/> objects to a list of <see cref="ClusterVmIdentifier"/> objects
        /// </summary>
        /// <param name="clusterVmIdentifierBriefs">List of <see cref="ClusterVmIdentifierBrief"/> objects</param>
        /// <returns>A list of <see cref="ClusterVmIdentifier"/> objects</returns>
        public static List<ClusterVmIdentifier> Map(List<ClusterVmIdentifierBrief> clusterVmIdentifierBriefs) {
            // Passes the single-item overload as a method group, so the result has the same length
            // and order as the input; a null list makes Select throw rather than return an empty
            // list.
            return clusterVmIdentifierBriefs.Select(Map).ToList();
        }

        /// <summary>
        /// Builds the full UI brief for a stored host in four steps: scalar and connection fields,
        /// then the management server, hypervisor and cluster credential slots, then the virtual
        /// machine count and names. ManagementServerConnectionDetails, HypervisorConnectionDetails
        /// and VirtualMachines are dereferenced without null checks, so the host must carry all
        /// three.
        /// </summary>
        public static HostBrief Map(Host host) {
            // HostLabel falls back to HostName when empty, e.g. label "" and name "hv01" gives
            // "hv01". IsManaged is filled from the same flag as UseManagementServerConnection, so
            // the two always agree here. Authenticated is true exactly when a token string is
            // present. Port sequences are copied into new lists, or become empty lists when null,
            // so consumers of the brief never see null ports.
            HostBrief hostBrief = new HostBrief {
                                                    Id                             = host.ID,
                                                    HostName                       = host.HostName,
                                                    HostType                       = (int)host.HostType,
                                                    HostLabel                      = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                                    UseManagementServerConnection  = host.UseManagementServerConnection,
                                                    IsManaged                      = host.UseManagementServerConnection,
                                                    ClusterId                      = host.ClusterId,
                                                    HardwareId                     = host.HardwareId,
                                                    IsLocalHost                    = NetworkingUtilities.IsLocalIpAddress(host.HostAddress),
                                                    AuthenticationToken            = host.AuthenticationToken,
                                                    Authenticated                  = !String.IsNullOrEmpty(host.AuthenticationToken),
                                                    HasConnectedLocations          = host.HasConnectedLocations,
                                                    ManagementServerAddress        = host.ManagementServerConnectionDetails.HostAddress,
                                                    ManagementServerSsoAddress     = host.ManagementServerConnectionDetails.SsoAddress,
                                                    ManagementServerPorts          = host.ManagementServerConnectionDetails.HostPorts == null ? new List<int>() : host.ManagementServerConnectionDetails.HostPorts.ToList(),
                                                    HypervisorAddress              = host.HypervisorConnectionDetails.HostAddress,
                                                    HypervisorSsoAddress           = host.HypervisorConnectionDetails.SsoAddress,
                                                    HypervisorPorts                = host.HypervisorConnectionDetails.HostPorts == null ? new List<int>() : host.HypervisorConnectionDetails.HostPorts.ToList(),
                                                    HostEnvironmentStatus          = (int)host.HostEnvironmentStatus,
                                                    Removed                        = host.Removed
                                                }; 

            // Management Server creds
            if (host.ManagementServerConnectionDetails.Credentials != null) {
                // Only a NetworkCredential supplies a Domain. The two checks are separate ifs
                // rather than else-if, so if an object matched both types, both blocks would run
                // and the later one would write last.
                if (host.ManagementServerConnectionDetails.Credentials is NetworkCredential) {
                    var credentials                     = (NetworkCredential)host.ManagementServerConnectionDetails.Credentials;
                    hostBrief.ManagementServerCredentialsId = credentials.ID;
                    hostBrief.ManagementServerDomain        = credentials.Domain;
                    hostBrief.ManagementServerUsername      = credentials.Username;
                    hostBrief.ManagementServerPassword      = credentials.Password;
                }
                // This branch sets ID, username and password but leaves the domain field as it
                // was. A credential of any other subtype matches neither branch and leaves all the
                // management server credential fields unset.
                if (host.ManagementServerConnectionDetails.Credentials is UserAccountCredential) {
                    var credentials                     = (UserAccountCredential)host.ManagementServerConnectionDetails.Credentials;
                    hostBrief.ManagementServerCredentialsId = credentials.ID;
                    hostBrief.ManagementServerUsername      = credentials.Username;
                    hostBrief.ManagementServerPassword      = credentials.Password;
                }
            }

            // Hypervisor creds
            if (host.HypervisorConnectionDetails.Credentials != null) {
                // Flattens the hypervisor credentials the same way as the management server block,
                // writing into the Hypervisor-prefixed fields.
                if (host.HypervisorConnectionDetails.Credentials is NetworkCredential) {
                    var credentials                     = (NetworkCredential)host.HypervisorConnectionDetails.Credentials;
                    hostBrief.HypervisorCredentialsId = credentials.ID;
                    hostBrief.HypervisorDomain        = credentials.Domain;
                    hostBrief.HypervisorUsername      = credentials.Username;
                    hostBrief.HypervisorPassword      = credentials.Password;
                }
                if (host.HypervisorConnectionDetails.Credentials is UserAccountCredential) {
                    var credentials                     = (UserAccountCredential)host.HypervisorConnectionDetails.Credentials;
                    hostBrief.HypervisorCredentialsId = credentials.ID;
                    hostBrief.HypervisorUsername      = credentials.Username;
                    hostBrief.HypervisorPassword      = credentials.Password;
                }
            }

            // Cluster
            if (host.Cluster != null) {
                // These lines write into the Cluster object the new brief already holds rather
                // than assigning a new one, so they depend on HostBrief providing it.
                hostBrief.Cluster.Id              = host.Cluster.ID;
                hostBrief.Cluster.ClusterType     = (int)host.Cluster.ClusterType;
                hostBrief.Cluster.ClusterAddress  = host.Cluster.ClusterAddress;
                // The cluster name falls back first to the host label and then to the host name.
                // With ClusterName "", HostLabel "" and HostName "hv01", the result is "hv01".
                // With ClusterName "", HostLabel "edge", the result is "edge".
                hostBrief.Cluster.ClusterName     = !String.IsNullOrEmpty(host.Cluster.ClusterName) ? host.Cluster.ClusterName
                                                                                                        : String.IsNullOrEmpty(host.HostLabel) ? host.HostName
                                                                                                                                            : host.HostLabel;
                hostBrief.Cluster.SsoAddress      = host.Cluster.SsoAddress;
                // Cluster ports are copied to a new list, or replaced by an empty list when
                // absent, matching the host port handling above.
                hostBrief.Cluster.ClusterPorts    = host.Cluster.ClusterPorts != null ? host.Cluster.ClusterPorts.ToList() : new List<int>();

                // Cluster credentials are flattened like the host's: Domain comes only from a
                // NetworkCredential, and any other credential type leaves the fields unset.
                if (host.Cluster.Credentials != null) {

                    if (host.Cluster.Credentials is NetworkCredential) {
                        var credentials                     = (NetworkCredential)host.Cluster.Credentials;
                        hostBrief.Cluster.CredentialsId   = credentials.ID;
                        hostBrief.Cluster.Domain          = credentials.Domain;
                        hostBrief.Cluster.Username        = credentials.Username;
                        hostBrief.Cluster.Password        = credentials.Password;
                    }
                    if (host.Cluster.Credentials is UserAccountCredential) {
                        var credentials                     = (UserAccountCredential)host.Cluster.Credentials;
                        hostBrief.Cluster.CredentialsId   = credentials.ID;
                        hostBrief.Cluster.Username        = credentials.Username;
                        hostBrief.Cluster.Password        = credentials.Password;
                    }
                }
            } else {
                // A host with no cluster is presented as its own single-member cluster, with no
                // ID, type None and the host's display label as the cluster name. This lets the
                // Sort methods still group it by name.
                hostBrief.Cluster.Id              = null;
                hostBrief.Cluster.ClusterType     = (int)HostClusterType.None;
                hostBrief.Cluster.ClusterName     = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel;
            }

            // Vm Count
            hostBrief.VirtualMachineCount = host.VirtualMachines.Count();
            // VirtualMachines is enumerated once by Count() and again by the loop. Names are
            // appended to the brief's existing VirtualMachineNames collection in enumeration
            // order.
            if (hostBrief.VirtualMachineCount > 0) {
                foreach (var vm in host.VirtualMachines) {
                    hostBrief.VirtualMachineNames.Add(vm.VirtualMachineName);
                }
            }

            return hostBrief;
        }

        /// <summary>
        /// Maps a <see cref="BackupLocationParentHost"/> object to a <see cref="HostBrief"/>
        /// </summary>
        /// <param name="host">The <see cref="BackupLocationParentHost"/> object</param>
        /// <returns>A <see cref="HostBrief"/> object</returns>
        public static HostBrief Map(BackupLocationParentHost host) {
            // Unlike the Host overload, this copies HostAddress and a single top-level credential,
            // with no cluster, connection-detail or virtual machine data. IsLocalHost is computed
            // from the stored address by NetworkingUtilities.IsLocalIpAddress.
            HostBrief hostBrief = new HostBrief {
                                                    Id                              = host.ID,
                                                    HostName                        = host.HostName,
                                                    HostLabel                       = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                                    HostType                        = (int)host.HostType,
                                                    HostAddress                     = host.HostAddress,
                                                    IsLocalHost                     = NetworkingUtilities.IsLocalIpAddress(host.HostAddress),
                                                    AuthenticationToken             = host.AuthenticationToken,
                                                    Authenticated                   = !String.IsNullOrEmpty(host.AuthenticationToken)
                                                };

            // Host creds
            if (host.Credentials != null) {
                // Domain is copied only from a NetworkCredential. A UserAccountCredential fills
                // ID, username and password. A null or other credential leaves all four fields
                // unset.
                if (host.Credentials is NetworkCredential) {
                    var credentials                     = (NetworkCredential)host.Credentials;
                    hostBrief.CredentialsId             = credentials.ID;
                    hostBrief.Domain                    = credentials.Domain;
                    hostBrief.Username                  = credentials.Username;
                    hostBrief.Password                  = credentials.Password;
                }
                if (host.Credentials is UserAccountCredential) {
                    var credentials                     = (UserAccountCredential)host.Credentials;
                    hostBrief.CredentialsId             = credentials.ID;
                    hostBrief.Username                  = credentials.Username;
                    hostBrief.Password                  = credentials.Password;
                }
            }

            return hostBrief;
        }

        /// <summary>
        /// Maps a <see cref="HostBrief"/> to a <see cref="BackupLocationParentHost"/> object
        /// </summary>
        /// <param name="hostBrief">The <see cref="HostBrief"/> object</param>
        /// <returns>A <see cref="BackupLocationParentHost"/> object</returns>
        public static BackupLocationParentHost MapBackupLocationParentHost(HostBrief hostBrief) {
            // Reverses Map(BackupLocationParentHost). The integer HostType is cast back to the
            // enum, and the brief's HostPorts value is assigned directly rather than copied with
            // ToList.
            BackupLocationParentHost hostToAdd = new BackupLocationParentHost {
                                                                                  ID                     = hostBrief.Id,
                                                                                  HostName               = hostBrief.HostName,
                                                                                  HostLabel              = String.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                                                                                  HostType               = (HostType)hostBrief.HostType,
                                                                                  HostAddress            = hostBrief.HostAddress,
                                                                                  HostPorts              = hostBrief.HostPorts,
                                                                                  AuthenticationToken    = hostBrief.AuthenticationToken,
                                                                              };

            // Credentials
            if (hostToAdd.HostType == HostType.Hypervisor) {
                // For a hypervisor, the credential type follows the domain. An empty domain yields
                // a UserAccountCredential, and any other domain yields a NetworkCredential that
                // keeps it. The "as Credential" casts give both branches of the conditional a
                // common type.
                hostToAdd.Credentials = string.IsNullOrEmpty(hostBrief.Domain) 
                    ? new UserAccountCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password) as Credential
                    : new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password, hostBrief.Domain) as Credential;
            } else {
                // Every other host type gets a NetworkCredential. The default is written onto the
                // brief itself, so the caller's HostBrief is changed: Domain "" with HostName
                // "srv1" leaves both the brief and the credential with domain "srv1".
                if (String.IsNullOrEmpty(hostBrief.Domain)) hostBrief.Domain = hostBrief.HostName;  // If no Domain name specified, assume it is the Host Name
                hostToAdd.Credentials = new NetworkCredential(hostBrief.CredentialsId, hostBrief.Username, hostBrief.Password, hostBrief.Domain);
            }

            return hostToAdd;
        }

        /// <summary>
        /// The ManagementServerConnectionDetails = { ... } and HypervisorConnectionDetails = { ...
        /// } parts are nested object initializers. They set properties on the objects the new Host
        /// already exposes instead of creating new ones, and would throw if Host left those
        /// properties null.
        /// </summary>
        public static Host MapHost(HostBrief hostBrief) {
            // The management server credential is always a UserAccountCredential, so
            // ManagementServerDomain on the brief is not carried over. The hypervisor credential
            // type follows the host type rather than the domain: a Hypervisor host gets a
            // UserAccountCredential, and any other type gets a NetworkCredential with
            // HypervisorDomain, even when that is empty. Both credential objects are built even
            // when their ID, username and password are empty.
            Host hostToAdd = new Host {
                ID                                = hostBrief.Id,
                HostName                          = hostBrief.HostName,
                HostType                          = (HostType)hostBrief.HostType,
                HostLabel                         = String.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel,
                ClusterId                         = hostBrief.ClusterId,
                AuthenticationToken               = hostBrief.AuthenticationToken,
                HardwareId                        = hostBrief.HardwareId,
                HostEnvironmentStatus             = (HostEnvironmentStatus)hostBrief.HostEnvironmentStatus,
                UseManagementServerConnection     = hostBrief.UseManagementServerConnection,
                Removed                           = hostBrief.Removed,
                ManagementServerConnectionDetails = {
                    HostAddress                       = hostBrief.ManagementServerAddress,
                    SsoAddress                        = hostBrief.ManagementServerSsoAddress,
                    Credentials                       = new UserAccountCredential(hostBrief.ManagementServerCredentialsId, hostBrief.ManagementServerUsername, hostBrief.ManagementServerPassword),
                    HostPorts                         = hostBrief.ManagementServerPorts
                },
                HypervisorConnectionDetails       = {
                    HostAddress                       = hostBrief.HypervisorAddress,
                    SsoAddress                        = hostBrief.HypervisorSsoAddress,
                    HostPorts                         = hostBrief.HypervisorPorts,
                    Credentials                       = hostBrief.HostType == (int)HostType.Hypervisor
                                                        ? new UserAccountCredential(hostBrief.HypervisorCredentialsId, hostBrief.HypervisorUsername, hostBrief.HypervisorPassword)
                                                        : new NetworkCredential(hostBrief.HypervisorCredentialsId, hostBrief.HypervisorUsername, hostBrief.HypervisorPassword, hostBrief.HypervisorDomain)
                }
            };

            return hostToAdd;
        }

        /// <summary>
        /// Used for the Hyper-V removed VM list backup location
        /// </summary>
        /// <param name="hostDei">The Host to convert</param>
        /// <returns>The Converted Host</returns>
        public static Host MapHost(HostDei hostDei) {
            // Fields common to every host type are copied first. The address and credentials then
            // go to different places depending on the host type.
            Host host = new Host {
                                     ID                                = hostDei.Id,
                                     HostName                          = hostDei.HostName,
                                     HostLabel                         = String.IsNullOrEmpty(hostDei.HostLabel) ? hostDei.HostName : hostDei.HostLabel,
                                     HostType                          = hostDei.HostType,
                                     UseManagementServerConnection     = hostDei.UseManagementServerConnection,
                                     ClusterId                         = hostDei.ClusterId,
                                     AuthenticationToken               = hostDei.AuthenticationToken,
                                     Removed                           = hostDei.Removed
                                 };

            // Hyper-V (all legacy)
            if (host.HostType == HostType.Hypervisor) {
                // A hypervisor host that uses a management server connection gets no hypervisor
                // address, ports or credentials from the HostDei, so those connection details stay
                // as the new Host set them. Otherwise the credential type follows the domain, as
                // in MapBackupLocationParentHost.
                if (!hostDei.UseManagementServerConnection) {
                    host.HypervisorConnectionDetails.HostPorts   = hostDei.HostPorts;       // Hyper-V Specific
                    host.HypervisorConnectionDetails.HostAddress = hostDei.HostAddress;     // Hyper-V Specific
                    host.HypervisorConnectionDetails.Credentials = string.IsNullOrEmpty(hostDei.Domain) 
                                ? new UserAccountCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password) as Credential
                                : new NetworkCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password, hostDei.Domain) as Credential;
                }
            }
            else {
                // Non-hypervisor hosts keep their address on Host.HostAddress rather than in the
                // connection details, always get a NetworkCredential, and have no HostPorts
                // copied.
                host.HostAddress  = hostDei.HostAddress;
                // The host-name default is written back onto hostDei, so the caller's object is
                // changed. In this branch the default applies regardless of
                // UseManagementServerConnection.
                if (String.IsNullOrEmpty(hostDei.Domain)) hostDei.Domain = hostDei.HostName;  // If no Domain name specified, assume it is the Host Name
                host.HypervisorConnectionDetails.Credentials = new NetworkCredential(hostDei.CredentialsId, hostDei.Username, hostDei.Password, hostDei.Domain);
            }

            return host;
        }


        /// <summary>
        /// Builds or updates the database entity for a host. When initialisedHost is given, that
        /// same object is modified and returned, so any field not assigned below keeps its stored
        /// value. When it is null, a fresh HostDei is used.
        /// </summary>
        public static HostDei Map(HostBrief hostBrief, HostDei initialisedHost = null) {
            var hostToAdd = new HostDei();

            // We may have been given a host that is being edited.  In which case the 'Id' will be in there.  For adding it will be null
            if (initialisedHost != null) {
                hostToAdd = initialisedHost;
            }

            if (String.IsNullOrEmpty(hostBrief.Domain) && hostBrief.HostType != (int)(HostType.Hypervisor)) hostBrief.HypervisorDomain = hostBrief.HostName;  // If no Domain name specified, assume it is the Host Name

            // Standard
            hostToAdd.Id                            = hostBrief.Id;
            // HostName and HostLabel each fall back to the other, so a brief carrying only one of
            // them fills both. For example, HostName "" with HostLabel "edge" gives "edge" for
            // both.
            hostToAdd.HostName                      = String.IsNullOrEmpty(hostBrief.HostName) ? hostBrief.HostLabel : hostBrief.HostName;
            hostToAdd.HostLabel                     = String.IsNullOrEmpty(hostBrief.HostLabel) ? hostBrief.HostName : hostBrief.HostLabel;
            hostToAdd.HostAddress                   = hostBrief.HostAddress;
            hostToAdd.HostPorts                     = hostBrief.HostPorts;

            // only fill if we are not in managed mode
            if (!hostBrief.UseManagementServerConnection) {
                // In managed mode these fields are not written. An edited initialisedHost
                // therefore keeps its stored credentials, and a new entity leaves them unset.
                hostToAdd.CredentialsId = hostBrief.CredentialsId;
                hostToAdd.Domain = hostBrief.Domain;
                hostToAdd.Username = hostBrief.Username;
                hostToAdd.Password = hostBrief.Password;
            }

            // Specifics
            hostToAdd.HostType                      = (HostType)hostBrief.HostType;
            // A hypervisor host is marked Accessible on every save. For other types
            // AccessibilityStatus is not touched, so an edited entity keeps its previous status.
            if (hostToAdd.HostType == HostType.Hypervisor) {
              hostToAdd.AccessibilityStatus = HostAccessibilityStatus.Accessible;
            }
            hostToAdd.ClusterId                     = hostBrief.ClusterId;
            hostToAdd.AuthenticationToken           = hostBrief.AuthenticationToken;
            hostToAdd.HardwareId                    = hostBrief.HardwareId;
            hostToAdd.UseManagementServerConnection = hostBrief.UseManagementServerConnection;
            hostToAdd.Removed                       = hostBrief.Removed;
            
            return hostToAdd;
        }

        /// <summary>
        /// Gets just the Path for the grid icon at each HostType
        /// </summary>
        /// <param name="hostType">The Host Type</param>
        /// <returns>The path to the grid icon</returns>
        public static string MapGridIconForType(HostType hostType) {
            // Returns an icon class name for each of three HostType values; for example,
            // HostType.Virtual gives "fa-windows". Any value outside these three cases, including
            // an integer cast to HostType, throws ArgumentOutOfRangeException naming the
            // parameter.
            switch (hostType) {
                case HostType.Unknown: {
                    return "fa-question";
                }
                case HostType.Virtual: {
                    return "fa-windows";
                }
                case HostType.Hypervisor: {
                    return "fo-vmware";
                }
                default: {
                    throw new ArgumentOutOfRangeException("hostType");
                }
            }
        }
        /// <summary>
        /// Maps a cluster to a list of <see cref="HostBrief"/> objects that can be sent back to the web client and re-processed later
        /// </summary>
        /// <param name="cluster">The cluster to map to a <see cref="HostBrief"/> object list</param>
        /// <param name="credentials">The credentials applied to each host as they don't come in with the <see cref="HostCluster"/></param>
        /// <returns>List of <see cref="HostBrief"/> objects that can be serialised and sent back to the web client</returns>
        public static List<HostBrief> MapCluster(HostCluster cluster, NetworkCredential credentials) {
            // Produces one brief per host, in the order of cluster.Hosts. Before mapping, each
            // Virtual host has its hypervisor credentials replaced by the supplied credentials.
            // The caller's HostCluster is therefore changed, and those hosts' briefs carry the
            // supplied username and password in their Hypervisor fields.
            var briefList = new List<HostBrief>();
            foreach (Host hostFromCluster in cluster.Hosts) {
                if (hostFromCluster.HostType == HostType.Virtual) {
                    hostFromCluster.HypervisorConnectionDetails.Credentials = credentials;
                }
                var brief = Map(hostFromCluster);
                // These assignments overwrite the cluster fields Map(Host) filled with this
                // cluster's own values, so a host whose Cluster reference is null still reports
                // this cluster. SsoAddress and ClusterPorts keep whatever Map(Host) set.
                brief.ClusterId                 = cluster.ID;
                brief.Cluster.Id                = cluster.ID;
                brief.Cluster.ClusterAddress    = cluster.ClusterAddress;
                brief.Cluster.ClusterName       = cluster.ClusterName;
                brief.Cluster.ClusterType       = (int)cluster.ClusterType;
                // The supplied credentials fill the cluster credential fields only when the
                // cluster has none. When it has its own, the values Map(Host) took from
                // host.Cluster remain, and these are empty if the host's Cluster reference is
                // null. The credentials argument is dereferenced here, so it must be non-null
                // whenever the cluster has no credentials.
                if (cluster.Credentials == null) {
                    brief.Cluster.CredentialsId = credentials.ID;
                    brief.Cluster.Domain        = credentials.Domain;
                    brief.Cluster.Username      = credentials.Username;
                    brief.Cluster.Password      = credentials.Password;
                }

                briefList.Add(brief);
            }

            return briefList;
        }

        /// <summary>
        /// Maps a <see cref="HostCluster"/> object into a dei for writing to the database
        /// </summary>
        /// <param name="hostCluster">The <see cref="HostCluster"/> to be mapped</param>
        /// <returns>The converted <see cref="HostClusterDei"/></returns>
        public static HostClusterDei MapCluster(HostCluster hostCluster) {
            // Builds the database entity for a cluster. Unlike Map(Host), absent ClusterPorts stay
            // null rather than becoming an empty list. Domain is copied only from a
            // NetworkCredential, and a null or other credential leaves all four credential fields
            // unset.
            var hypervisorCluster = new HostClusterDei {
                                                            Id              = hostCluster.ID,
                                                            ClusterAddress  = hostCluster.ClusterAddress,
                                                            ClusterName     = hostCluster.ClusterName,
                                                            ClusterPorts    = hostCluster.ClusterPorts != null ? hostCluster.ClusterPorts.ToList() : null,
                                                            ClusterType     = hostCluster.ClusterType,
                                                            SsoAddress      = hostCluster.SsoAddress
                                                       };

            // Hypervisor Credentials
            if (hostCluster.Credentials != null) {
                if (hostCluster.Credentials is NetworkCredential) {
                    var credentials               = (NetworkCredential)hostCluster.Credentials;
                    hypervisorCluster.CredentialsId = credentials.ID;
                    hypervisorCluster.Domain        = credentials.Domain;
                    hypervisorCluster.Username      = credentials.Username;
                    hypervisorCluster.Password      = credentials.Password;
                }
                if (hostCluster.Credentials is UserAccountCredential) {
                    var credentials               = (UserAccountCredential)hostCluster.Credentials;
                    hypervisorCluster.CredentialsId = credentials.ID;
                    hypervisorCluster.Username      = credentials.Username;
                    hypervisorCluster.Password      = credentials.Password;
                }
            }

            return hypervisorCluster;
        }

        /// <summary>
        /// Maps a smaller subset brief of host
        /// </summary>
        /// <param name="host">The host mapped from db</param>
        /// <returns>Summary Host Brief</returns>
        public static SummaryHostBrief MapSummaryBrief(Host host) {
            // Gives a lighter view with no credentials, ports or virtual machine data. With no
            // cluster, the name falls back to the host's display label and the type to None, as in
            // Map(Host). Unlike Map(Host), a present cluster with an empty name keeps that empty
            // name here.
            return new SummaryHostBrief {
                                            Id                  = host.ID,
                                            ClusterId           = host.ClusterId,
                                            ClusterName         = host.Cluster != null ? host.Cluster.ClusterName
                                                                                       : String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                            ClusterType         = host.Cluster != null ? (int)host.Cluster.ClusterType : (int)HostClusterType.None,
                                            HostAddress         = host.HostAddress,
                                            HostLabel           = String.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                            HostName            = host.HostName,
                                            HostType            = (int)host.HostType,
                                        };
        }

        /// <summary>
        /// Sorts by Cluster Name, and tries to keep VMs on the same cluster together.  Other Hosts are put at the end of the list
        /// </summary>
        /// <param name="unsortedList">An unsorted list of Hosts</param>
        /// <returns>The sorted list</returns>
        public static List<HostBrief> Sort(List<HostBrief> unsortedList) {
            // Result order: each cluster name found on at least one non-Hypervisor entry forms a
            // block, with blocks in ascending name order and members within a block ordered by
            // HostLabel. All entries of ClusterType Hypervisor follow, ordered by HostLabel. Every
            // entry needs a non-null Cluster and ClusterName, since both are dereferenced.
            var sortedList = new List<HostBrief>();
            // Sorting first fixes the order in which entries are visited below, which makes the
            // blocks come out in name order. This OrderBy uses the default string comparer, while
            // the matching below ignores case.
            unsortedList = unsortedList.OrderBy(x => x.Cluster.ClusterName).ToList();

            // Example: P (cluster "Beta", type None, label "p2"), Q (cluster "beta", None, "p1")
            // and R (cluster "Alpha", Hypervisor, "r"). Whichever of P or Q is visited first
            // collects both, orders them Q, P and adds them. The other finds the name already
            // placed and adds nothing. R is appended last, giving Q, P, R.
            foreach (var bothost in unsortedList.Where(x => x.Cluster.ClusterType != (int)HostClusterType.Hypervisor)) {
                // ReSharper disable once PossibleMultipleEnumeration
                var groupedHosts = unsortedList.Where(x => x.Cluster.ClusterName.Equals(bothost.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase))
                                                .OrderBy(x => x.HostLabel)
                                                .ToList();

                // Adds each block only once, even though groupedHosts is rebuilt for every
                // non-Hypervisor entry. A block also takes in Hypervisor-type entries with the
                // same name, and the final pass appends those entries again.
                if (sortedList.All(x => !x.Cluster.ClusterName.Equals(bothost.Cluster.ClusterName, StringComparison.OrdinalIgnoreCase))) {
                    // ReSharper disable once PossibleMultipleEnumeration
                    sortedList.AddRange(groupedHosts);
                }
            }

            // Add host which is not associated with a cluster
            var bothosts = unsortedList.Where(x => x.Cluster.ClusterType == (int)HostClusterType.Hypervisor)
                                        .OrderBy(x => x.HostLabel).ToList();

            // Entries of Hypervisor cluster type never start a block; all of them come after the
            // blocks, ordered by label only.
            sortedList.AddRange(bothosts);

            return sortedList;
        }

        /// <summary>
        /// Sorts by Cluster Name, and tries to keep VMs on the same cluster together.  Other Hosts are put at the end of the list
        /// </summary>
        /// <param name="unsortedList">An unsorted list of Hosts</param>
        /// <returns>The sorted list</returns>
        public static List<SummaryHostBrief> Sort(List<SummaryHostBrief> unsortedList) {
            // Uses the same ordering as the HostBrief overload, reading ClusterName and
            // ClusterType directly from each summary. Every ClusterName must be non-null because
            // Equals is called on it.
            var sortedList = new List<SummaryHostBrief>();
            unsortedList = unsortedList.OrderBy(x => x.ClusterName).ToList();

            foreach (var bothost in unsortedList.Where(x => x.ClusterType != (int)HostClusterType.Hypervisor)) {
                // ReSharper disable once PossibleMultipleEnumeration
                var groupedHosts = unsortedList.Where(x => x.ClusterName.Equals(bothost.ClusterName, StringComparison.OrdinalIgnoreCase))
                                                .OrderBy(x => x.HostLabel)
                                                .ToList();

                // Adds a block only when no placed entry has the same name ignoring case, so each
                // name appears as one block.
                if (sortedList.All(x => !x.ClusterName.Equals(bothost.ClusterName, StringComparison.OrdinalIgnoreCase))) {
                    // ReSharper disable once PossibleMultipleEnumeration
                    sortedList.AddRange(groupedHosts);
                }
            }

            // Add host which is not associated with a cluster
            var bothosts = unsortedList.Where(x => x.ClusterType == (int)HostClusterType.Hypervisor)
                                        .OrderBy(x => x.HostLabel).ToList();

            // Appends every Hypervisor-type entry by label after the blocks, including any already
            // placed inside a block with a matching name.
            sortedList.AddRange(bothosts);

            return sortedList;
        }
    }
}
