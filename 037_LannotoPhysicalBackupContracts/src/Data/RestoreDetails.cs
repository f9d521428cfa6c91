/*
 * Describes a restore: what to restore (entity, version and encryption), where it is read from
 * (BackupLocation), and targets given as host details, virtual machine settings or drives.
 * RestorableRealmDetails is a separate summary of one restorable realm.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.WindowsAgent.Contracts.Data;
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class HostDetails
    {
        public string ServerAddress { get; set; }
        public LoginCredentials Credentials { get; set; }
    }

    public class RestorableRealmDetails
    {
        public string EntityDetails { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsNewEncryptionKeyNeeded { get; set; }
    }

    public class RestoreDetails
    {
        public RestoreType RestoreType { get; set; }

        public HostDetails HostDetails { get; set; }

        public VirtualMachineSettings VirtualMachineSettings { get; set; }

        public string EntityDetails { get; set; }

        public bool IsEncrypted { get; set; }

        /// <summary>
        /// A plain string, unlike the LannotoEncryptedString keys held by the settings classes.
        /// </summary>
        public string EncryptionKey { get; set; }

        public DateTime RestoreVersion { get; set; }

        /// <summary>
        /// Use <see cref="BackupLocation"/>
        /// </summary>
        [Obsolete("use BackupLocation")]
        public string BackupPath { get; set; }

        public LocationDetails BackupLocation { get; set; }

        /// <summary>
        /// Its type is RestoreDrive, which holds its own list also named RestoreDrives, so the
        /// drive names are reached at RestoreDrives.RestoreDrives.
        /// </summary>
        public RestoreDrive RestoreDrives { get; set; }
    }

    public class RestoreDrive
    {
        public RestoreDrive()
        {
            // Starts empty, so drive names can be added without creating the list first.
            RestoreDrives = new List<string>();
        }

        public LocationDetails Location { get; set; }
        public List<string> RestoreDrives { get; set; }
    }


    public class VirtualMachineSettings
    {
        public string Name { get; set; }
        public int Ram { get; set; }

        public LocationDetails Location { get; set; }
        public bool DisableNic { get; set; }
    }
}
