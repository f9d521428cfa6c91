/*
 * Describes a server backup target as a serializable data contract. The port pairs for AOS
 * versions 6 and 7 are what is stored and serialized, while ControlPort and DataPort are
 * unserialized views that pick a pair by AosVersion. The constructor seeds version 7 and default
 * ports. Clone builds a separate copy with a fresh credential object.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class ServerBackupLocation : BackupLocation
    {
        [DataMember]
        public UserAccountCredential Credential { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [IgnoreDataMember]
        public int ControlPort
        {
            // ?? binds tighter than ?:, so Version6 returns ControlPortV6. Any other version
            // returns ControlPortV7, or 35116 when it is null, as it is after deserializing data
            // that has no V7 value.
            get => AosVersion == AosVersion.Version6 ? ControlPortV6 : ControlPortV7 ?? 35116;
            // Only the field for the current AosVersion is written, so changing AosVersion
            // afterwards makes the getter read the other field.
            set
            {
                if (AosVersion == AosVersion.Version6)
                {
                    ControlPortV6 = value;
                }
                else
                {
                    ControlPortV7 = value;
                }
            }
        }

        [IgnoreDataMember]
        public int DataPort
        {
            // Same rule as ControlPort: V6 field for Version6, otherwise DataPortV7 or 35117 when
            // null.
            get => AosVersion == AosVersion.Version6 ? DataPortV6 : DataPortV7 ?? 35117;
            set
            {
                if (AosVersion == AosVersion.Version6)
                {
                    DataPortV6 = value;
                }
                else
                {
                    DataPortV7 = value;
                }
            }
        }

        #region Backward Compatible Properties

        /// <summary>
        /// Chooses which stored pair backs ControlPort and DataPort, so it must be set before those
        /// properties are used.
        /// </summary>
        [DataMember]
        public AosVersion AosVersion { get; set; }

        [DataMember]
        public int ControlPortV6 { get; set; }

        [DataMember]
        public int DataPortV6 { get; set; }

        /// <summary>
        /// Nullable so a missing V7 value can be told apart from a set one; the ControlPort getter
        /// supplies the default then.
        /// </summary>
        [DataMember]
        public int? ControlPortV7 { get; set; }

        [DataMember]
        public int? DataPortV7 { get; set; }

        [DataMember]
        public int? ReplicationDataPort { get; set; }

        #endregion
        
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
        /// Defaults to Version7, so ControlPort and DataPort start as 35116 and 35117; the V6 ports
        /// get their own defaults for when AosVersion is switched.
        /// </summary>
        public ServerBackupLocation()
        {
            AosVersion = AosVersion.Version7;
            LocationType = LocationType.Server;
            ServerType = ServerBackupLocationType.None;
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
        /// Only the credential's username is written; the password is left out of the log text.
        /// </summary>
        public string GetDetailsForLogging()
        {
            const string sDetailForLogging = "--- ServerBackupLocation ---\r\n\r\n";
            try
            {
                var sDetail = sDetailForLogging;
                sDetail += "ServerAddress = " + ServerAddress + "\r\n";
                if (Credential != null)
                    sDetail += "Credential Username = " + Credential.Username + "\r\n";
                else
                    sDetail += "Credential = null\r\n";
                // Goes through the version-aware getter, so this is the port in effect for the
                // current AosVersion.
                sDetail += "ControlPort = " + ControlPort + "\r\n";
                sDetail += "DataPort = " + DataPort + "\r\n";
                sDetail += "FileTransferControlPort = " + FileTransferControlPort + "\r\n";
                sDetail += "FileTransferDataPort = " + FileTransferDataPort + "\r\n";
                // A null ReplicationDataPort concatenates as empty text, giving
                // "ReplicationDataPort = ".
                sDetail += "ReplicationDataPort = " + ReplicationDataPort + "\r\n";
                sDetail += "SeedingThreshold = " + SeedingThreshold + "\r\n";

                return sDetail + "\r\n\r\n";
            }
            catch (Exception ex)
            {
                return "\r\nCannot convert RemoteDataTransferConnectionDetails to string: " + ex.Message;
            }
        }

        public override string ToString()
        {
            return ServerAddress;
        }

        public override bool IsLannotoShared()
        {
            return false;
        }

        public void SetServerAddress(string serverAddress)
        {
            // An empty string is rejected too, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(serverAddress))
                throw new ArgumentNullException(nameof(serverAddress));

            ServerAddress = serverAddress;
        }

        /// <summary>
        /// Initializers run in order, so AosVersion is copied before ControlPort and DataPort and
        /// their setters write the field chosen by the same version. That second assignment stores
        /// the getter's result, e.g. Version7 with ControlPortV7 null gives the clone ControlPortV7
        /// = 35116.
        /// </summary>
        public object Clone()
        {
            return new ServerBackupLocation
            {
                ID = ID, Description = Description, BackupLocationPoolId = BackupLocationPoolId, Priority = Priority,
                Credential = CloneCredential(Credential),
                AosVersion = AosVersion,
                ControlPortV6 = ControlPortV6, DataPortV6 = DataPortV6, ControlPortV7 = ControlPortV7, DataPortV7 = DataPortV7,
                ControlPort = ControlPort,
                DataPort = DataPort, FileTransferControlPort = FileTransferControlPort,
                FileTransferDataPort = FileTransferDataPort, ReplicationDataPort = ReplicationDataPort,
                RealmFolderPath = RealmFolderPath,
                ServerAddress = ServerAddress, ServerType = ServerType, SeedingThreshold = SeedingThreshold,
                LocationType = LocationType
            };
        }

        /// <summary>
        /// Null stays null. NetworkCredential is checked first so its Domain is kept; any other
        /// credential is rebuilt as a plain UserAccountCredential with the same ID, username,
        /// password and hash settings.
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
}
