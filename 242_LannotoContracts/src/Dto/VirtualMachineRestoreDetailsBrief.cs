/*
 * Holds one virtual machine as shown for restore. It has the machine's ids, host, repository,
 * name, EcHash and source path, its backup versions and status codes, and the chosen version,
 * decryption key, destination host, path, datastore and restore name. The constructor gives most
 * strings empty values and lists empty lists, so a fresh object can be read without null checks.
 * ClusterId, HostId, HostLabel, VirtualMachineDbId, VirtualMachineSystemId,
 * SelectedDestinationHostId and SelectedDestinationDatastore are not set there and stay null.
 */
using Lannoto.Store.Contracts;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VirtualMachineRestoreDetailsBrief
    {
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string RepositoryId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public string SourcePath { get; set; }
        [DataMember]
        public bool IsLocked { get; set; }
        [DataMember]
        public List<BackupVersionBrief> Versions { get; set; }
        [DataMember]
        public int RestoreStatus { get; set; }
        [DataMember]
        public int LatestBackupResult { get; set; }
        [DataMember]
        public bool AllowRestoreOverwrite { get; set; }
        [DataMember]
        public int VmDisallowRestoreReason { get; set; }
        [DataMember]
        public bool Selected { get; set; }
        [DataMember]
        public bool FilteredOut { get; set; }
        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }
        [DataMember]
        public bool ShowDecryptionKeyPrompt { get; set; }
        [DataMember]
        public string SelectedRestoreVersionKey { get; set; }
        [DataMember]
        public BackupVersionBrief SelectedRestoreVersion { get; set; }
        [DataMember]
        public string SelectedRestoreVersionDecrytionKey { get; set; }

        [DataMember]
        public string SelectedDestinationHostId { get; set; }

        [DataMember]
        public string SelectedDestinationPath { get; set; }

        [DataMember]
        public List<string> AvailableDatastores { get; set; }
        [DataMember]
        public string SelectedDestinationDatastore { get; set; }

        [DataMember]
        public string RestoreAs { get; set; }
        [DataMember]
        public bool DisableNicCard { get; set; }        
        [DataMember]
        public bool UnconfiguredSource { get; set; }

        #region Constructor
        public VirtualMachineRestoreDetailsBrief()
        {
            VirtualMachineName = "";
            Versions = new List<BackupVersionBrief>();
            AllowRestoreOverwrite = false;
            UserId = string.Empty;
            RepositoryId = string.Empty;
            EcHash = string.Empty;
            SourcePath = string.Empty;
            RestoreStatus = 0;
            // The disallow reason starts at a nonzero code, while RestoreStatus and
            // LatestBackupResult start at zero.
            VmDisallowRestoreReason = 2;
            Selected = false;
            FilteredOut = false;
            ShowDecryptionKeyPrompt = false;
            SelectedRestoreVersionKey = string.Empty;
            // The selected version is a new empty object rather than null, so reading its members
            // before a version is chosen does not throw.
            SelectedRestoreVersion = new BackupVersionBrief();
            SelectedRestoreVersionDecrytionKey = string.Empty;
          
            RestoreAs = string.Empty;
            // Unlike the other flags here, DisableNicCard defaults to true, so this option stays
            // on unless a caller clears it.
            DisableNicCard = true;
            LoadDecryptionKeyFromConfig = false;

            // The default restore target is a fixed Windows drive path, which a caller restoring
            // elsewhere must overwrite.
            SelectedDestinationPath = "C:\\VellarelRestored";
            AvailableDatastores = new List<string>();
        }
        #endregion
    }
}
