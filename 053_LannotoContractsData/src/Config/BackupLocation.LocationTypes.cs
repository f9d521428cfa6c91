/*
 * Data-contract types describe where backups go: a local volume, a UNC network share or a backup
 * server. The file also holds the credentials those locations carry and a ResetFlag record that
 * names a location and the machine a reset concerns. Each location constructor stamps its
 * LocationType. Each Clone builds a new instance through an object initializer, so any property
 * not listed keeps the value the constructor set. Credentials are copied by constructing new
 * credential objects instead of sharing the source instance. ServerBackupLocation keeps separate
 * port fields per server version and exposes ControlPort and DataPort as views that pick one of
 * them by AosVersion.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Hardware;
using System.Security.Cryptography;
using System.Linq;
using Lannoto.Contracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class LocalBackupLocation : BackupLocation
    {
        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FileSystem { get; set; }
        [DataMember]
        public string Directory { get; set; }
        /// <summary>
        /// A temporary location for a Repository used as a restore target. Lannoto BR
        /// will switch this location with the main location after a successful restore.
        /// </summary>
        [DataMember]
        public string TransientOriginalDirectoryForRestore { get; set; }
        [DataMember]
        public BackupLocationParentHost ConnectedToHost { get; set; }
        [DataMember]
        public string SharedAsPath { get; set; }
        [DataMember]
        public NetworkCredential SharedAsCredentials { get; set; }

        /// <summary>
        /// Volume size in bytes
        /// </summary>
        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// Free space in bytes
        /// </summary>
        [DataMember]
        public long? FreeSpace { get; set; }

        [DataMember]
        public string LastUsedDeviceId { get; set; }

        [DataMember]
        public DriveType DriveTypeId { get; set; }

        /// <summary>
        /// Rejects null and empty alike with ArgumentNullException and leaves DeviceId unchanged on
        /// bad input; the DeviceId property setter itself has no such check.
        /// </summary>
        public void SetDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentNullException("deviceId");
            else
                DeviceId = deviceId;
        }

        /// <summary>
        /// Fixes LocationType to Local for instances built in code; Clone copies LocationType from
        /// the source afterwards as well.
        /// </summary>
        public LocalBackupLocation()
        {
            LocationType = LocationType.Local;
        }

        /// <summary>
        /// Joins with a single backslash: DeviceId "D:" and Directory "Backups" give "D:\Backups",
        /// and a null DeviceId makes the text start with the backslash, as "\Backups".
        /// </summary>
        public override string ToString()
        {
            return $"{DeviceId}\\{Directory}";
        }

        /// <summary>
        /// A local location never counts as a Lannoto share; only NetworkBackupLocation inspects a
        /// path for that.
        /// </summary>
        public override bool IsLannotoShared()
        {
            return false;
        }

        /// <summary>
        /// ConnectedToHost is copied through its own Clone and SharedAsCredentials is rebuilt from
        /// its ID, username, password and domain, so the copy shares neither object with the
        /// source.
        /// </summary>
        public object Clone()
        {
            return new LocalBackupLocation()
            {
                Description = this.Description,
                BackupLocationPoolId = this.BackupLocationPoolId,
                Priority = this.Priority,
                DeviceId = this.DeviceId,
                Name = this.Name,
                FileSystem = this.FileSystem,
                Directory = this.Directory,
                Size = this.Size,
                LocationType = this.LocationType,
                VolumeName = this.VolumeName,
                VolumeSerialNumber = this.VolumeSerialNumber,
                ConnectedToHost = this.ConnectedToHost == null ? null : (BackupLocationParentHost)this.ConnectedToHost.Clone(),
                SharedAsPath = this.SharedAsPath,
                SharedAsCredentials = this.SharedAsCredentials == null ? null : new NetworkCredential(this.SharedAsCredentials.ID, this.SharedAsCredentials.Username, this.SharedAsCredentials.Password, this.SharedAsCredentials.Domain)
            };
        }
    }

    /// <summary>
    /// A location on a UNC share; ToString returns UncPath as it stands, so a null path gives a
    /// null string.
    /// </summary>
    [DataContract]
    public class NetworkBackupLocation : BackupLocation
    {
        [DataMember]
        public NetworkCredential Credential { get; set; }

        [DataMember]
        public string UncPath { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public long? FreeSpace { get; set; }

        public NetworkBackupLocation()
        {
            LocationType = LocationType.Network;
        }

        public override string ToString()
        {
            return UncPath;
        }

        /// <summary>
        /// True only for a UNC path ending in "$" whose last segment starts with "Lannoto-" or
        /// "LannotoTemp-", for example \\server\Lannoto-abc$.
        /// </summary>
        public override bool IsLannotoShared()
        {
            // Any exception, such as the NullReferenceException from a null UncPath, is caught and
            // reported as false.
            try
            {
                if (UncPath.StartsWith("\\\\"))
                {
                    if (UncPath.EndsWith("$"))
                    {
                        // Last() takes the text after the final backslash:
                        // \\server\backups\LannotoTemp-7$ yields "LannotoTemp-7$", which passes,
                        // while \\server\Data$ yields "Data$", which fails; both prefix checks are
                        // case-sensitive.
                        var uncShare = UncPath.Split('\\').Last();
                        return uncShare.StartsWith("Lannoto-") || uncShare.StartsWith("LannotoTemp-");
                    }
                }
            }
            catch
            {
                return false;
            }

            // Reached when the path does not start with two backslashes or does not end with "$".
            return false;
        }

        /// <summary>
        /// Copies description, pool, priority and UncPath, and rebuilds Credential as a new
        /// NetworkCredential so the copy does not share the credential object; LocationType comes
        /// from the constructor.
        /// </summary>
        public object Clone()
        {
            return new NetworkBackupLocation()
            {
                Description = this.Description,
                BackupLocationPoolId = this.BackupLocationPoolId,
                Priority = this.Priority,
                Credential = this.Credential == null ? null : new NetworkCredential(this.Credential.ID, this.Credential.Username, this.Credential.Password, this.Credential.Domain),
                UncPath = this.UncPath
            };
        }
    }

    /// <summary>
    /// A UserAccountCredential that also carries a domain; the parameterless constructor leaves
    /// Domain null.
    /// </summary>
    [DataContract]
    public class NetworkCredential : UserAccountCredential
    {
        [DataMember]
        public string Domain { get; private set; }

        public NetworkCredential()
        {
            CredentialType = CredentialTypes.Network;
        }

        /// <summary>
        /// The base constructor first sets CredentialType to UserAccount and this one then
        /// overwrites it with Network, so the order matters; hash settings come from the base
        /// defaults of NoHash, 0 iterations and clear text.
        /// </summary>
        public NetworkCredential(string id, string username, string password, string domain) : base(id, username, password)
        {
            Domain = domain;
            CredentialType = CredentialTypes.Network;
        }

        /// <summary>
        /// Returns only the domain, not the username, and gives null when no domain is set.
        /// </summary>
        public override string ToString()
        {
            return Domain;
        }
    }

    /// <summary>
    /// Keys one location by its type-specific fields (volume serial and directory, UNC path, or
    /// server address and user name) and holds the reset state and machine identity recorded for
    /// it.
    /// </summary>
    [DataContract]
    public class ResetFlag
    {
        [DataMember]
        public LocationType LocationType { get; set; }

        [DataMember]
        public bool IsPrimaryLocation { get; set; }

        [DataMember]
        public string LocalLocationVolumeSerialNumber { get; set; }

        [DataMember]
        public string LocalLocationDirectory { get; set; }

        [DataMember]
        public string NetworkLocationUncPath { get; set; }

        [DataMember]
        public string ServerLocationAddress { get; set; }

        [DataMember]
        public string ServerLocationUserName { get; set; }

        [DataMember]
        public bool ResetRequired { get; set; }

        [DataMember]
        public Reset.ResetBackupReason ResetRequiredReason { get; set; }

        [DataMember]
        public bool ResetPermissionGranted { get; set; }

        [DataMember]
        public bool ForceReset { get; set; }

        [DataMember]
        public bool BackupTaken { get; set; }

        [DataMember]
        public BackupData.BackupVersionFormat LastBackupVersionFormat { get; set; }
        /// <summary>
        /// Entity holds the machine identity; ClusterId and VirtualMachineSystemId read from and
        /// write into it instead of storing values of their own.
        /// </summary>
        [DataMember]
        public DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier Entity { get; set; }

        [DataMember]
        public string ClusterId
        {
            // Returns null for a physical machine, for a null Entity, or for any entity that is
            // not a VirtualMachineIdentifier; otherwise returns that VM's ClusterId.
            get
            {
                if (Entity is DataTransfer.Dedup.Stores.RecordBased.PhysicalMachineIdentifier)
                {
                    return null;
                }

                return (Entity as DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)?.ClusterId;
            }
            set
            {
                // Clearing only touches an entity whose EntityType is VirtualMachine; a null or
                // physical Entity is left as is.
                if (value == null)
                {
                    if (Entity?.EntityType == DataTransfer.Dedup.Stores.RecordBased.EntityIdentifierType.VirtualMachine)
                        ((DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)Entity).ClusterId = null;
                }
                else
                {
                    // A non-null value creates a VirtualMachineIdentifier when Entity is null; if
                    // Entity already holds another identifier type, the cast below throws
                    // InvalidCastException.
                    if (Entity == null)
                    {
                        Entity = new DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier();
                    }
                    ((DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)Entity).ClusterId=value;
                }
            }
        }

        /// <summary>
        /// Same pattern as ClusterId, applied to VmId; setting ClusterId and then
        /// VirtualMachineSystemId on an empty ResetFlag fills both fields of one
        /// VirtualMachineIdentifier.
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId
        {
            get
            {
                if (Entity is DataTransfer.Dedup.Stores.RecordBased.PhysicalMachineIdentifier)
                {
                    return null;
                }

                return (Entity as DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)?.VmId;
            }
            set
            {
                if (value == null)
                {
                    if (Entity?.EntityType == DataTransfer.Dedup.Stores.RecordBased.EntityIdentifierType.VirtualMachine)
                        ((DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)Entity).VmId = null;
                }
                else
                {
                    if (Entity == null)
                    {
                        Entity = new DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier();
                    }
                    ((DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier)Entity).VmId = value;
                }
            }
        }
    }

    [DataContract]
    public class ServerBackupLocation : BackupLocation
    {
        [DataMember]
        public UserAccountCredential Credential { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Under Version6 returns ControlPortV6; under any other version returns ControlPortV7, or
        /// 35116 when that is null. The setter writes the field for the current AosVersion, so set
        /// AosVersion before the port. Example: with Version7 and ControlPortV7 null the getter
        /// gives 35116, and after switching to Version6 it gives ControlPortV6, which defaults to
        /// 35101.
        /// </summary>
        [IgnoreDataMember]
        public int ControlPort { get { return AosVersion == AosVersion.Version6 ? (ControlPortV6) : ((ControlPortV7.HasValue) ? ControlPortV7.Value : 35116); } set { if (AosVersion == AosVersion.Version6) ControlPortV6 = value; else ControlPortV7 = value; } }

        /// <summary>
        /// Same rule for data: DataPortV6 under Version6, otherwise DataPortV7 falling back to
        /// 35117; IgnoreDataMember keeps only the per-version fields in the serialized form.
        /// </summary>
        [IgnoreDataMember]
        public int DataPort { get { return AosVersion == AosVersion.Version6 ? (DataPortV6) : ((DataPortV7.HasValue) ? DataPortV7.Value : 35117); } set { if (AosVersion == AosVersion.Version6) DataPortV6 = value; else DataPortV7 = value; } }

        [DataMember]
        public AosVersion AosVersion { get; set; }

        /// <summary>
        /// Do not use on Version 7 or greater. Use ControlPort.
        /// </summary>
        [DataMember]
        public int ControlPortV6 { get; set; }

        /// <summary>
        /// Do not use on Version 7 or greater. Use DataPort.
        /// </summary>
        [DataMember]
        public int DataPortV6 { get; set; }
        
        /// <summary>
        /// Do not use on Version 6. Use ControlPort.
        /// </summary>
        [DataMember]
        public int? ControlPortV7 { get; set; }

        /// <summary>
        /// Do not use on Version 6. Use DataPort.
        /// </summary>
        [DataMember]
        public int? DataPortV7 { get; set; }

        /// <summary>
        /// Required for Replication - added in Version 7
        /// </summary>
        [DataMember]
        public int? ReplicationDataPort { get; set; }
        
        [DataMember]
        public int FileTransferControlPort { get; set; }

        [DataMember]
        public int FileTransferDataPort { get; set; }

        [DataMember]
        public int SeedingThreshold { get; set; }

        [DataMember]
        public ServerBackupLocationType ServerType { get; set; }
        
        [DataMember]
        public string RealmFolderPath { get; set; }

        /// <summary>
        /// Defaults to Version7 and fills both versions' port sets, so ControlPort and DataPort
        /// resolve to 35116 and 35117 until changed.
        /// </summary>
        public ServerBackupLocation()
        {
            this.AosVersion = AosVersion.Version7;

            LocationType = LocationType.Server;
            this.ServerType = ServerBackupLocationType.None;

            ControlPortV7 = 35116;
            DataPortV7 = 35117;
            ControlPortV6 = 35101;
            DataPortV6 = 35109;
            FileTransferControlPort = 35110;
            FileTransferDataPort = 35111;
            ReplicationDataPort = 35120;
            SeedingThreshold = 0;
        }

        /// <summary>
        /// Builds CRLF-separated text for logs that includes the username but never the password.
        /// ControlPort and DataPort are resolved through AosVersion, and a null ReplicationDataPort
        /// prints as an empty value.
        /// </summary>
        public string GetDetailsForLogging()
        {
            var details = "--- ServerBackupLocation ---\r\n\r\n";
            try
            {
                details += "ServerAddress = " + this.ServerAddress + "\r\n";
                details += this.Credential != null ? "Credential Username = " + this.Credential.Username + "\r\n" : "Credential = null\r\n";
                details += "ControlPort = " + this.ControlPort + "\r\n";
                details += "DataPort = " + this.DataPort + "\r\n";
                details += "FileTransferControlPort = " + this.FileTransferControlPort + "\r\n";
                details += "FileTransferDataPort = " + this.FileTransferDataPort + "\r\n";
                details += "ReplicationDataPort = " + this.ReplicationDataPort + "\r\n";
                details += "SeedingThreshold = " + this.SeedingThreshold + "\r\n";
            }
            catch (Exception e)
            {
                return "\r\nCannot convert RemoteDataTransferConnectionDetails to string: " + e.Message;
            }

            return details + "\r\n\r\n";
        }

        public override string ToString()
        {
            return ServerAddress;
        }

        public override bool IsLannotoShared()
        {
            return false;
        }

        /// <summary>
        /// As with SetDeviceId, null or empty input throws and leaves ServerAddress unchanged.
        /// </summary>
        public void SetServerAddress(string serverAddress)
        {
            if (string.IsNullOrEmpty(serverAddress))
                throw new ArgumentNullException("serverAddress");
            else
                ServerAddress = serverAddress;
        }

        /// <summary>
        /// Unlike the other location clones this copies ID, and it passes Credential through
        /// CloneCredential; the initializer runs after the constructor, so properties not listed
        /// keep the constructor defaults in the copy.
        /// </summary>
        public object Clone()
        {
            return new ServerBackupLocation()
            {
                ID = this.ID,
                Description = this.Description,
                BackupLocationPoolId = this.BackupLocationPoolId,
                Priority = this.Priority,
                Credential = CloneCredential(this.Credential),
                ControlPortV6 = this.ControlPortV6,
                DataPortV6 = this.DataPortV6,
                ControlPortV7 = this.ControlPortV7,
                DataPortV7 = this.DataPortV7,
                ControlPort = this.ControlPort,
                DataPort = this.DataPort,
                FileTransferControlPort = this.FileTransferControlPort,
                FileTransferDataPort = this.FileTransferDataPort,
                ServerAddress = this.ServerAddress,
                ServerType = this.ServerType,
                SeedingThreshold = this.SeedingThreshold,
                LocationType = this.LocationType
            };
        }

        /// <summary>
        /// Keeps the runtime type, so a NetworkCredential stays one with its Domain. HashType,
        /// HashIterations and PasswordIsClearText are set again after construction, because the
        /// NetworkCredential constructor would otherwise leave them at NoHash, 0 and true.
        /// </summary>
        private static UserAccountCredential CloneCredential(UserAccountCredential c)
        {
            if (c == null)
                return null;
            var network = c as NetworkCredential;
            if (network != null)
                return new NetworkCredential(c.ID, c.Username, c.Password, network.Domain) { HashType = c.HashType, HashIterations = c.HashIterations, PasswordIsClearText = c.PasswordIsClearText };
            return new UserAccountCredential(c.ID, c.Username, c.Password, c.HashType, c.HashIterations, c.PasswordIsClearText);
        }
    }

    /// <summary>
    /// KnownType lets a NetworkCredential be serialized where the contract declares a
    /// UserAccountCredential; Username and Password have private setters, so they come only from a
    /// constructor or from deserialization.
    /// </summary>
    [DataContract]
    [KnownType(typeof(NetworkCredential))]
    public class UserAccountCredential : Credential
    {
        [DataMember]
        public string Username { get; private set; }

        [DataMember]
        public string Password { get; private set; }

        [DataMember]
        public bool PasswordIsClearText { get; set; }

        [DataMember]
        public HashType HashType { get; set; }

        [DataMember]
        public int HashIterations { get; set; }

        /// <summary>
        /// Defaults describe an unhashed, clear-text password with zero iterations.
        /// </summary>
        public UserAccountCredential()
        {
            CredentialType = CredentialTypes.UserAccount;
            HashType = HashType.NoHash;
            HashIterations = 0;
            PasswordIsClearText = true;
        }

        /// <summary>
        /// The optional arguments default to the same NoHash, 0 and clear-text values as the
        /// parameterless constructor.
        /// </summary>
        public UserAccountCredential(string id, string username, string password, HashType hashtype = Config.HashType.NoHash, int hashiterations = 0, bool passwordcleartext = true) : base(id)
        {
            Username = username;
            Password = password;
            CredentialType = CredentialTypes.UserAccount;
            HashType = hashtype;
            HashIterations = hashiterations;
            PasswordIsClearText = passwordcleartext;
        }

        public override string ToString()
        {
            return Username;
        }
    }
}
