using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Contains the details/configuration for a host.
    /// A host can be any backup agent (that also has a vm management service installed) / management server.
    /// A host has a set of backup locations, subscribed schedules with virtual machines being backup up using the host, and an overall host configuration.
    /// </summary>
    [DataContract()]
    public class Host : IIdentifiable
    {
        /// <summary>
        /// The default allowed concurrency
        /// </summary>
        public const int DefaultMaxConcurrency = 4;

        /// <summary>
        /// The default allowed concurrency for offsite operations
        /// </summary>
        public const int DefaultMaxOffsiteConcurrency = 1;


        /// <summary>
        /// Gets or sets the ID of the host.
        /// </summary>
        [DataMember()]
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the IP address or the name of the host (for Hyper-V the host name can be FQDN).
        /// </summary>
        [DataMember()]
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the type of the host: Hyper-V or VMWare.
        /// </summary>
        [DataMember()]
        public HostType HostType { get; set; }

        /// <summary>
        /// Gets or sets the host's environment status
        /// </summary>
        [DataMember()]
        public HostEnvironmentStatus HostEnvironmentStatus { get; set; }

        /// <summary>
        /// Display label for the host, separate from HostName.
        /// </summary>
        [DataMember()]
        public string HostLabel { get; set; }

        /// <summary>
        /// Gets or sets the ports to use for function host.  Can be more than 1 (failover).
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<int> HostPorts
        {
            get
            {
                // The connection properties forward to one of two detail objects, chosen by
                // UseManagementServerConnection. They are not serialized themselves; the detail
                // objects carry the data.
                return UseManagementServerConnection ? ManagementServerConnectionDetails.HostPorts : HypervisorConnectionDetails.HostPorts;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    // In management-server mode these setters always throw, so set the flag only
                    // after filling in the hypervisor details.
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.HostPorts = value;
            }
        }

        /// <summary>
        /// Gets or sets the host's address.
        /// </summary>
        [IgnoreDataMember]
        public string HostAddress
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.HostAddress : HypervisorConnectionDetails.HostAddress;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.HostAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the Sso address (if vsphere host)
        /// </summary>
        [IgnoreDataMember]
        public string SsoAddress
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.SsoAddress : HypervisorConnectionDetails.SsoAddress;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.SsoAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the credentials for this host
        /// </summary>
        [IgnoreDataMember()]
        public Credential Credentials
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.Credentials : HypervisorConnectionDetails.Credentials;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.Credentials = value;
            }
        }

        [IgnoreDataMember()]
        public string SsoCertificatePath
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.SsoCertificatePath : HypervisorConnectionDetails.SsoCertificatePath;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.SsoCertificatePath = value;
            }
        }

        [IgnoreDataMember()]
        public string SsoCertificatePrivateKeyPassword
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.SsoCertificatePrivateKeyPassword : HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword = value;
            }
        }

        [IgnoreDataMember()]
        public bool SsoUseDefaultCertificate
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerConnectionDetails.SsoUseDefaultCertificate : HypervisorConnectionDetails.SsoUseDefaultCertificate;
            }

            set
            {
                if (UseManagementServerConnection)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                HypervisorConnectionDetails.SsoUseDefaultCertificate = value;
            }
        }

        /// <summary>
        /// Gets or sets whether we should add all vms on this host to all backup schedules that allow auto backup for all vms on host
        /// </summary>
        [DataMember()]
        public bool AutoBackupAllVms { get; set; }

        /// <summary>
        /// If specified this key is the key Lannoto will try to use to encrypt new backups
        /// </summary>
        [DataMember()]
        public string EncryptionKeyOverride { get; set; }

        [DataMember()]
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// A host never shares a pool object with another host; the constructor gives each host its
        /// own empty primary and secondary pool.
        /// </summary>
        [DataMember()]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember()]
        public BackupLocationPool SecondaryRepositoryPool { get; set; }

        /// <summary>
        /// Gets or sets the subscribed schedules.
        /// </summary>
        [DataMember()]
        public List<BackupSchedule> SubscribedSchedules { get; set; }

        [DataMember()]
        public List<VirtualMachine> VirtualMachines { get; set; }

        [DataMember()]
        public string LicenseKeyId { get; set; }

        [DataMember()]
        public string ClusterId { get; set; }

        [DataMember()]
        public HostCluster Cluster { get; set; }

        [DataMember()]
        public bool HasConnectedLocations { get; set; }

        [DataMember()]
        public string HardwareId { get; set; }

        [DataMember()]
        public string ExternalIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the host connection details, these will store the hysper host credentials if manager server is disabled.
        /// </summary>
        [DataMember()]
        public HostConnectionDetails HypervisorConnectionDetails { get; set; }

        /// <summary>
        /// Gets or sets the Lannoto host connection details, these will store the credentials for the VCenter host if management server is enabled.
        /// </summary>
        [DataMember()]
        public HostConnectionDetails ManagementServerConnectionDetails { get; set; }

        /// <summary>
        /// Gets or sets whether the host should be connected to using the management server
        /// </summary>
        [DataMember()]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the host accessibilty status
        /// </summary>
        [DataMember()]
        public HostAccessibilityStatus HostAccessibiltyStatus { get; set; }

        /// <summary>
        /// Gets or sets whether the host has been removed while the backup agent was disconnected and has tobe removed by the backup core service once connection is established
        /// </summary>
        [DataMember()]
        public bool Removed { get; set; }

        /// <summary>
        /// Gets or sets the maximum amount of concurrent operations allowed for this host. Defaults to 4.
        /// </summary>
        [DataMember()]
        public int MaxConcurrency { get; set; }

        /// <summary>
        /// Gets or sets the maximum amount of concurrent operations for offsite operations allowed for this host. Defaults to 1
        /// </summary>
        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public bool RestoreOnly { get; set; }

        /// <summary>
        /// Nullable, unlike the BackupLocationParentHost field; null means not known.
        /// </summary>
        [DataMember]
        public bool? IsAzureStackHci { get; set; }

        /// <summary>
        /// Both connection detail objects are created here so the forwarding properties never hit
        /// null. Concurrency starts at 4 jobs and 1 offsite job.
        /// </summary>
        public Host()
        {
            UseManagementServerConnection = false;
            Removed = false;
            PrimaryRepositoryPool = new BackupLocationPool();
            SecondaryRepositoryPool = new BackupLocationPool();
            SubscribedSchedules = new List<BackupSchedule>();
            VirtualMachines = new List<VirtualMachine>();
            HypervisorConnectionDetails = new HostConnectionDetails();
            ManagementServerConnectionDetails = new HostConnectionDetails();
            MaxConcurrency = DefaultMaxConcurrency;
            MaxOffsiteConcurrency = DefaultMaxOffsiteConcurrency;
            HostOperatingSystemType = HostOperatingSystemType.Unknown;
            RestoreOnly = false;
        }

        /// <summary>
        /// Reads through the forwarding properties, so in management-server mode the management
        /// server's address, ports and credential are copied. IsAzureStackHci is not copied, so it
        /// comes back false.
        /// </summary>
        public static BackupLocationParentHost CopyAsBackupLocationParentHost(Host host)
        {
            Credential credential = null;
            if (host.Credentials != null)
            {
                switch (host.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        var cred = (UserAccountCredential)host.Credentials;
                        credential = new UserAccountCredential(host.Credentials.ID,
                                                                cred.Username,
                                                                cred.Password,
                                                                HashType.NoHash,
                                                                0,
                                                                true);
                        break;
                    case CredentialTypes.Network:
                        var netCred = (NetworkCredential)host.Credentials;
                        credential = new NetworkCredential(host.Credentials.ID, netCred.Username, netCred.Password, netCred.Domain);
                        break;
                }
            }
            return new BackupLocationParentHost()
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts == null ? null : host.HostPorts.ToList(),
                HostType = host.HostType,
                Credentials = credential,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId
            };
        }

        public bool IsLocalHost()
        {
            return HostAddress.Equals("LOCALHOST", System.StringComparison.OrdinalIgnoreCase) || HostAddress.Equals("127.0.0.1", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any failure to reach or authenticate against a host means reinstallation is required. A
        /// version mismatch means an update is required. None means connected.
        /// </summary>
        public static HostAccessibilityStatus MapFailedHostConnectionReasonToAccessibilityStatus(FailedHostConnectionReason reason)
        {
            switch (reason)
            {
                case FailedHostConnectionReason.NoResponse:
                case FailedHostConnectionReason.Error:
                case FailedHostConnectionReason.FailedAuthentication:
                    return HostAccessibilityStatus.InstallRequired;

                case FailedHostConnectionReason.IncompatibleVersion:
                    return HostAccessibilityStatus.UpdateRequired;

                case FailedHostConnectionReason.None:
                    return HostAccessibilityStatus.Connected;
                default:
                    return HostAccessibilityStatus.Unknown;
            }
        }
    }
}
