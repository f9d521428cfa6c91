using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Base repository location. The KnownType list lets the serializer send the three subclasses
    /// through a BackupLocation-typed member; a new subclass must be listed here too.
    /// </summary>
    [DataContract]
    [KnownType(typeof(LocalBackupLocation))]
    [KnownType(typeof(NetworkBackupLocation))]
    [KnownType(typeof(ServerBackupLocation))]
    public class BackupLocation : ICloneable, IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public int Priority { get; set; }

        /// <summary>
        /// The protected setter lets only subclasses fix the type; the base constructor marks it
        /// Unknown.
        /// </summary>
        [DataMember]
        public LocationType LocationType { get; protected set; }

        public BackupLocation()
        {
            LocationType = LocationType.Unknown;
        }

        /// <summary>
        /// Subclasses override this; the base location never reports as shared.
        /// </summary>
        public virtual bool IsLannotoShared() => false;

        /// <summary>
        /// Builds a plain BackupLocation with the base fields only.
        /// </summary>
        public object Clone()
        {
            return new BackupLocation()
            {
                ID = ID,
                Description = Description,
                LocationType = this.LocationType,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority
            };
        }
    }

   
    /// <summary>
    /// Connection data for the host that owns a location. Its fields mirror Host so the two copy
    /// helpers below can convert between them.
    /// </summary>
    [DataContract]
    public class BackupLocationParentHost : ICloneable, IIdentifiable
    {

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public System.Collections.Generic.IEnumerable<int> HostPorts { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public Credential Credentials { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        /// <summary>
        /// Avoid using this! Only use for order when using BackupLocationParentHost as an argument to GetRepositoryCapacityAndOfflineState and using Host as a surrogate
        /// </summary>
        public static Host CopyAsHost(BackupLocationParentHost host)
        {
            // Credentials are rebuilt rather than shared, so the returned Host holds its own
            // credential object.
            Credential credential = null;
            if (host.Credentials != null)
            {
                // Only UserAccount and Network credentials are carried over; any other type leaves
                // the copy without credentials.
                switch (host.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        {
                            var credential_cast = (UserAccountCredential)host.Credentials;
                            // The cast relies on CredentialType matching the runtime class; a
                            // mismatch throws InvalidCastException.
                            credential = new UserAccountCredential(host.Credentials.ID, credential_cast.Username, credential_cast.Password, HashType.NoHash, 0, true);
                            break;
                        }
                    case CredentialTypes.Network:
                        {
                            var credential_cast = (NetworkCredential) host.Credentials;
                            credential = new NetworkCredential(host.Credentials.ID, credential_cast.Username, credential_cast.Password, credential_cast.Domain);
                            break;
                        }
                }
            }

            // A fresh Host has UseManagementServerConnection false, so these setters write
            // HypervisorConnectionDetails and do not throw. The port list is copied, so later
            // edits to either list stay separate.
            var out_host = new Host()
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts == null ? null : new System.Collections.Generic.List<int>(host.HostPorts),
                HostType = host.HostType,
                Credentials = credential,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId
            };

            return out_host;
        }

        /// <summary>
        /// Avoid using this! Issue - adds UserAccount credentials where the username is set but the actual password is missing
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Same credential rebuilding as CopyAsHost: only the two known credential types
            // survive.
            Credential credential = null;
            if (this.Credentials != null)
            {
                switch (this.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                    {
                        var credential_cast = (UserAccountCredential)this.Credentials;
                        credential = new UserAccountCredential(Credentials.ID, credential_cast.Username,
                            credential_cast.Password, HashType.NoHash, 0, true);
                        break;
                    }
                    case CredentialTypes.Network:
                    {
                        var credential_cast = (NetworkCredential)Credentials;
                        credential = new NetworkCredential(this.Credentials.ID, credential_cast.Username,
                            credential_cast.Password, credential_cast.Domain);
                        break;
                    }
                }
            }

            // Ports are copied into a new list; null stays null.
            return new BackupLocationParentHost()
            {
                ID = ID,
                HostName = HostName,
                HostType = HostType,
                HostLabel = HostLabel,
                HostPorts = HostPorts == null ? null : new System.Collections.Generic.List<int>(HostPorts),
                HostAddress = HostAddress,
                Credentials = credential,
                AuthenticationToken = AuthenticationToken,
                ManagedByBackupAgentId = ManagedByBackupAgentId
            };
        }
    }


    /// <summary>
    /// Group of backup locations used as a repository target. New pools are primary, non-default
    /// and not CMC-managed.
    /// </summary>
    [DataContract]
    public class BackupLocationPool : ICloneable, IIdentifiable
    {
        [DataMember]
        public string ID { get; set;}

        [DataMember]
        public string PoolLabel { get; set; }

        [DataMember]
        public BackupLocationPoolPriorityType PriorityType { get; set; }

        [DataMember]
        public System.Collections.Generic.List<BackupLocation> BackupLocations { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool IsCMCManaged { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        [DataMember]
        public System.Collections.Generic.List<VirtualMachine> Subscribers { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        /// <summary>
        /// Lists start empty, never null, so callers may add to them directly.
        /// </summary>
        public BackupLocationPool()
        {
            BackupLocations = new System.Collections.Generic.List<BackupLocation>();
            Subscribers = new System.Collections.Generic.List<VirtualMachine>();
            PriorityType = BackupLocationPoolPriorityType.NormalPriority;
            IsPrimary = true;
            IsDefault = false;
            IsCMCManaged = false;
        }

        /// <summary>
        /// The clone copies ID, label, priority type, primary/default/CMC flags and offsite server
        /// id, plus the locations below.
        /// </summary>
        public object Clone()
        {
            var returner = new BackupLocationPool()
            {
                ID = ID,
                PoolLabel = PoolLabel,
                PriorityType = PriorityType,
                IsPrimary = IsPrimary,
                IsDefault = IsDefault,
                IsCMCManaged = IsCMCManaged,
                OffsiteServerId = OffsiteServerId
            };
            // Each location is cloned through its own subclass. Plain BackupLocation instances
            // match none of the branches and are not added.
            foreach (var location in BackupLocations)
            {
                if (location is LocalBackupLocation)
                {
                    returner.BackupLocations.Add(((LocalBackupLocation)location).Clone() as LocalBackupLocation);
                    continue;
                }
                else if(location is NetworkBackupLocation)
                {
                    returner.BackupLocations.Add(((NetworkBackupLocation)location).Clone() as NetworkBackupLocation);
                    continue;
                }
                else if(location is ServerBackupLocation)
                {
                    returner.BackupLocations.Add(((ServerBackupLocation)location).Clone() as ServerBackupLocation);
                    continue;
                }
            }
            return returner;
        }

        /// <summary>
        /// Determines if this backup location pool is driver rotation or not
        /// </summary>
        /// <returns></returns>
        public bool IsDriveRotation()
        {
            // True when the label is "Rotation" in any case, or when the pool holds more than one
            // location. For example, label "rotation" with one location gives true; label "Main"
            // with two locations gives true; label "Main" with one location gives false.
            return (!String.IsNullOrEmpty(PoolLabel) && PoolLabel.Equals("Rotation", StringComparison.OrdinalIgnoreCase)) || (BackupLocations != null && BackupLocations.Count > 1);
        }
    }

    /// <summary>
    /// Schedule with primary and secondary days. By default the primary job is a backup and the
    /// secondary job is an offsite backup.
    /// </summary>
    [DataContract]
    public class BackupSchedule : IIdentifiable
    {
        [DataMember]
        public System.Collections.Generic.IEnumerable<DayOfWeek> PrimaryDays { get; set; }

        [DataMember]
        public System.Collections.Generic.IEnumerable<DayOfWeek> SecondaryDays { get; set; }

        [DataMember]
        public TimeSpan StartTime { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public ScheduleType ScheduleType { get; set; }

        [DataMember]
        public Jobs.JobType PrimaryJobType { get; set; }

        [DataMember]
        public Jobs.JobType SecondaryJobType { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int DayOfMonth { get; set; }

        [DataMember]
        public bool SecondaryMonthly { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        [DataMember]
        public HostType ScheduleHostType { get; set; }

        /// <summary>
        /// When True, It is a backup schedle that can be used for both Windows and VMware hosts
        /// </summary>
        [DataMember]
        public bool Cmc { get; set; }

        /// <summary>
        /// Day lists start empty, never null; Clone below depends on that, because copying a null
        /// list throws ArgumentNullException.
        /// </summary>
        public BackupSchedule()
        {
            PrimaryDays = new System.Collections.Generic.List<DayOfWeek>();
            SecondaryDays = new System.Collections.Generic.List<DayOfWeek>();
            StartTime = new TimeSpan();
            ScheduleType = ScheduleType.Weekly;
            ScheduleHostType = HostType.Unknown;
            DayOfMonth = 0;
            SecondaryMonthly = false;
            // Each schedule gets its own JobType objects, so editing one schedule's job type never
            // affects another.
            PrimaryJobType = new Jobs.JobType() {OperationType = Jobs.JobOperationType.Backup, SubOperationType = Jobs.JobSubOperationType.None};
            SecondaryJobType = new Jobs.JobType() { OperationType = Jobs.JobOperationType.OffsiteBackup, SubOperationType = Jobs.JobSubOperationType.None };
            SubscriberCount = 0;
            Cmc = false;
        }

        /// <summary>
        /// Day lists are copied and job types cloned, so the copy can be edited independently of
        /// the source.
        /// </summary>
        public BackupSchedule Clone()
        {
            return new BackupSchedule()
            {
                ID = ID,
                ScheduleType = ScheduleType,
                Cmc = Cmc,
                DayOfMonth = DayOfMonth,
                Enabled = Enabled,
                PrimaryDays = new System.Collections.Generic.List<DayOfWeek>(PrimaryDays),
                PrimaryJobType = PrimaryJobType.Clone(),
                SecondaryJobType = SecondaryJobType.Clone(),
                ScheduleHostType = ScheduleHostType,
                SecondaryDays = new System.Collections.Generic.List<DayOfWeek>(SecondaryDays),
                SecondaryMonthly = SecondaryMonthly,
                StartTime = StartTime,
                SubscriberCount = SubscriberCount
            };
        }
    }

    /// <summary>
    /// Base credential. The KnownType entries let the serializer carry the two subclasses through
    /// Credential-typed members such as Host credentials; a new subclass must be listed here.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UserAccountCredential))]
    [KnownType(typeof(NetworkCredential))]
    public class Credential : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public CredentialTypes CredentialType { get; set; }

        public Credential()
        {
            CredentialType = CredentialType;
        }

        /// <summary>
        /// Sets only the ID; CredentialType keeps its enum default.
        /// </summary>
        public Credential(string id)
        {
            ID = id;
        }
    }

    /// <summary>
    /// Address and port of a dedup service.
    /// </summary>
    [DataContract]
    public class DedupService
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public Int32 Port { get; set; }
    }

    /// <summary>
    /// Represents a Host configuration to Lannoto.  Note that this is the Host.
    /// </summary>
    [DataContract]
    public class Host : IIdentifiable
    {
        /// <summary>
        /// Gets or sets the unique identifier for this object.
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the host name (friendly name) for this host.
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the type of the host.  Note that this is used 
        /// to determine which agent is used to perform backup operations.
        /// </summary>
        [DataMember]
        public HostType HostType { get; set; }

        /// <summary>
        /// Gets or sets the host environment status "i e" server or client.
        /// </summary>
        [DataMember]
        public HostEnvironmentStatus HostEnvironmentStatus {get; set; }

        /// <summary>
        /// Gets or sets an optional label for this host.  Might refer to a datacenter
        /// or a friendly name for this location.
        /// </summary>
        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// Gets or sets the ports where this host should be contacted.
        /// </summary>
        [IgnoreDataMember]
        public System.Collections.Generic.IEnumerable<int> HostPorts
        {
            // Reads follow the active connection: hypervisor details normally, management-server
            // details when that mode is on.
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.HostPorts;
                }
                return ManagementServerConnectionDetails.HostPorts;
            }
            set
            {
                // Writes are refused in management-server mode. Only the hypervisor details can be
                // set through this property; management-server details must be set on
                // ManagementServerConnectionDetails directly.
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.HostPorts = value;
            }
        }

        /// <summary>
        /// Gets or sets the host address (IP address or hostname) for where this host
        /// can be contacoted.
        /// </summary>
        [IgnoreDataMember]
        public string HostAddress {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.HostAddress;
                }
                return ManagementServerConnectionDetails.HostAddress;
            }
            set
            {
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.HostAddress = value;
            }
        }

        /// <summary>
        /// The SSO address.
        /// </summary>
        [IgnoreDataMember]
        public string SsoAddress {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.SsoAddress;
                }
                return ManagementServerConnectionDetails.SsoAddress;
            }
            set
            {
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.SsoAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the credentials for this host; which will be used when
        /// contacting the host.
        /// </summary>
        [IgnoreDataMember]
        public Credential Credentials {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.Credentials;
                }
                return ManagementServerConnectionDetails.Credentials;
            }
            set
            {
                if(UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.Credentials = value;
            }
        }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [IgnoreDataMember]
        public string SsoCertificatePath {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.SsoCertificatePath;
                }
                return ManagementServerConnectionDetails.SsoCertificatePath;
            }
            set
            {
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.SsoCertificatePath = value;
            }
        }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [IgnoreDataMember]
        public string SsoCertificatePrivateKeyPassword {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword;
                }
                return ManagementServerConnectionDetails.SsoCertificatePrivateKeyPassword;
            }
            set
            {
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword = value;
            }
        }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [IgnoreDataMember]
        public bool SsoUseDefaultCertificate
        {
            get
            {
                if (!UseManagementServerConnection)
                {
                    return HypervisorConnectionDetails.SsoUseDefaultCertificate;
                }
                return ManagementServerConnectionDetails.SsoUseDefaultCertificate;
            }
            set
            {
                if (UseManagementServerConnection) throw new Exception("ALTERR_VMW_STUB");
                HypervisorConnectionDetails.SsoUseDefaultCertificate = value;
            }
        }

        /// <summary>
        /// If true then automatically add any discovered VM to the PRIMARY schedule
        /// </summary>
        [DataMember]
        public bool AutoBackupAllVms { get; set; }

        /// <summary>
        /// Gets or sets the key used to encrypt backups
        /// </summary>
        [DataMember]
        public string EncryptionKeyOverride { get; set; }

        /// <summary>
        /// The token that is sent from a Bypass version of Admincenter.
        /// </summary>
        [DataMember]
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// Gets or sets the Primary Repository Pool.
        /// </summary>
        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        /// <summary>
        /// Gets or sets the Secondary (Offsite) Repository Pool.
        /// </summary>
        [DataMember]
        public BackupLocationPool SecondaryRepositoryPool { get; set; }

        /// <summary>
        /// Gets or sets the schedules to which this host has subscribed.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.List<BackupSchedule> SubscribedSchedules { get; set; }

        /// <summary>
        /// Gets or sets the virtual machines hosted on this host.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.List<VirtualMachine> VirtualMachines { get; set; }

        /// <summary>
        /// Gets or sets the ID of the license key used by Lannoto for this host.
        /// </summary>
        [DataMember]
        public string LicenseKeyId { get; set; }
        /// <summary>
		/// Gets or sets the cluster id.
		/// </summary>
		[DataMember]
        public string ClusterId { get; set; }
        
        /// <summary>
        /// Gets or sets the cluster.
        /// </summary>
        [DataMember]
        public Lannoto.Contracts.Data.HostManagement.HostCluster Cluster { get; set; }

        /// <summary>
        /// Gets or sets whether one or both of the pools have connected locations.
        /// </summary>
        [DataMember]
        public bool HasConnectedLocations { get; set; }

        /// <summary>
        /// Gets or sets the hardware ID
        /// </summary>
        [DataMember]
        public string HardwareId { get; set; }

        /// <summary>
        /// External Identifier source from CMC
        /// </summary>
        [DataMember]
        public string ExternalIdentifier { get; set; }

        /// <summary>
        /// Default connection details
        /// </summary>
        [DataMember]
        public HostConnectionDetails HypervisorConnectionDetails { get; set; }

        /// <summary>
        /// Connection details for management server (CMC)
        /// NITE - Only supported for VMware hosts
        /// </summary>
        [DataMember]
        public HostConnectionDetails ManagementServerConnectionDetails { get; set; }

        /// <summary>
        /// Is true when this host needs to use management server (CMC) connection details instead of other values
        /// Read and set connection details using: HostAddress, HostPorts, Credentials.
        /// NITE - Only supported for VMware hosts
        /// </summary>
        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        /// <summary>
        /// Overrides default connection details version data member
        /// NITE - Only supported for VMware hosts
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Overrides default connection details AccessibilityStatus data member
        /// NITE - Only supported for VMware hosts
        /// </summary>
        [DataMember]
        public HostAccessibilityStatus HostAccessibiltyStatus { get; set; }

        [DataMember]
        public bool Removed { get; set; }

        /// <summary>
        /// Defaults keep every reference member non-null, so the delegating connection properties
        /// can be read right after construction.
        /// </summary>
        public Host()
        {
            UseManagementServerConnection = false;
            Removed = false;
            MaxConcurrency = DefaultMaxConcurrency;
            MaxOffsiteConcurrency = DefaultMaxOffsiteConcurrency;

            PrimaryRepositoryPool = new BackupLocationPool();
            SecondaryRepositoryPool = new BackupLocationPool();
            SubscribedSchedules = new System.Collections.Generic.List<BackupSchedule>();
            VirtualMachines = new System.Collections.Generic.List<VirtualMachine>();

            // Both detail objects must exist before any of the delegating properties is used;
            // those properties dereference them without null checks.
            HypervisorConnectionDetails = new HostConnectionDetails();
            ManagementServerConnectionDetails = new HostConnectionDetails();

            HostOperatingSystemType = Lannoto.Contracts.Data.HostManagement.HostOperatingSystemType.Unknown;
            RestoreOnly = false;
        }

        /// <summary>
        /// Default number of concurrent local backup workers.
        /// </summary>
        public const int DefaultMaxConcurrency = 4;
        /// <summary>
        /// Max number of backup processes that run at the same time (worker threads)
        /// </summary>
        [DataMember]
        public int MaxConcurrency { get; set; }

        /// <summary>
        /// Offsite default is one worker, lower than the local default.
        /// </summary>
        public const int DefaultMaxOffsiteConcurrency = 1;
        /// <summary>
        /// Max number of backup processes that run at the same time (worker threads) to offsite repository- hence is considerably lower than MaxConcurrency which is for local
        /// </summary>
        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public Lannoto.Contracts.Data.HostManagement.HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public bool RestoreOnly { get; set; }

        /// <summary>
        /// Avoid using this! Only use for order when using Host as a return of GetAllHosts and using the return as an argument to BackupLocationParentHost as a surrogate
        /// </summary>
        public static BackupLocationParentHost CopyAsBackupLocationParentHost(Host host)
        {
            // Host.Credentials follows the active connection, so the copy takes management-server
            // credentials when that mode is on.
            Credential credential = null;
            if (host.Credentials != null)
            {
                switch (host.Credentials.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        {
                            var credential_cast = (UserAccountCredential)host.Credentials;
                            credential = new UserAccountCredential(host.Credentials.ID, credential_cast.Username, credential_cast.Password, HashType.NoHash, 0, true);
                            break;
                        }
                    case CredentialTypes.Network:
                        {
                            var credential_cast = (NetworkCredential)host.Credentials;
                            credential = new NetworkCredential(host.Credentials.ID, credential_cast.Username, credential_cast.Password, credential_cast.Domain);
                            break;
                        }
                }
            }

            // Address and ports are likewise read through the active connection, and the port list
            // is copied.
            var out_host = new BackupLocationParentHost()
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts == null ? null : new System.Collections.Generic.List<int>(host.HostPorts),
                HostType = host.HostType,
                Credentials = credential,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId
            };

            return out_host;
        }

        public bool IsLocalHost() {
            return HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) ||
                HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No response, an error or failed authentication all map to InstallRequired; an
        /// incompatible version maps to UpdateRequired; no failure maps to Connected; any other
        /// value maps to Unknown.
        /// </summary>
        public static HostAccessibilityStatus MapFailedHostConnectionReasonToAccessibilityStatus(Contracts.Data.HostManagement.FailedHostConnectionReason reason)
        {
            switch (reason)
            {
                case Contracts.Data.HostManagement.FailedHostConnectionReason.NoResponse:
                case Contracts.Data.HostManagement.FailedHostConnectionReason.Error:
                case Contracts.Data.HostManagement.FailedHostConnectionReason.FailedAuthentication:
                    return HostAccessibilityStatus.InstallRequired;
                case Contracts.Data.HostManagement.FailedHostConnectionReason.IncompatibleVersion:
                    return HostAccessibilityStatus.UpdateRequired;
                case Contracts.Data.HostManagement.FailedHostConnectionReason.None:
                    return HostAccessibilityStatus.Connected;
                default:
                    return HostAccessibilityStatus.Unknown;
            }
        }
    }

    /// <summary>
    /// One set of connection settings. Host keeps two of these and exposes whichever one
    /// UseManagementServerConnection selects.
    /// </summary>
    [DataContract]
    public class HostConnectionDetails
    {
        /// <summary>
        /// Gets or sets the ports where this host should be contacted.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IEnumerable<int> HostPorts { get; set; }

        /// <summary>
        /// Gets or sets the host address (IP address or hostname) for where this host can be contacoted.
        /// </summary>
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// Gets or sets the SSO address
        /// </summary>
        [DataMember]
        public string SsoAddress { get; set; }

        /// <summary>
        /// Gets or sets the credentials for this host; which will be used when contacting the host.
        /// </summary>
        [DataMember]
        public Credential Credentials { get; set; }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [DataMember]
        public string SsoCertificatePath { get; set; }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [DataMember]
        public string SsoCertificatePrivateKeyPassword { get; set; }

        /// <summary>
        /// Used when communicating with hosts using SSO certificate.
        /// </summary>
        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }
    }
}
