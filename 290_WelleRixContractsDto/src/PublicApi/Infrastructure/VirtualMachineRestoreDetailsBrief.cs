/*
 * Holds the state of a restore request for one virtual machine: the chosen backup version and
 * decryption key, destination host, datastore and path, options and the list of available
 * versions. It implements IEncryption by exposing the decryption key through CipherText, so code
 * working on that interface reads and writes the same stored value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class VirtualMachineRestoreDetailsBrief : VirtualMachineBrief, IEncryption
    {
        /// <summary>
        /// Starts Versions empty so available backup versions can be added without a null check.
        /// </summary>
        public VirtualMachineRestoreDetailsBrief()
        {
            Versions = new List<BackupVersionBrief>();
        }

        [DataMember]
        public string SelectedDestinationDatastore { get; set; }

        [DataMember]
        public BackupVersionBrief SelectedBackupVersion { get; set; }

        [DataMember]
        public bool DisableNicCard { get; set; }

        [DataMember]
        public string SelectedBackupVersionDecrytionKey { get; set; }

        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        [DataMember]
        public string SelectedDestinationPath { get; set; }

        [DataMember]
        public HostBrief SelectedDestinationHost { get; set; }

        [DataMember]
        public string RestoreAs { get; set; }

        [DataMember]
        public bool IsLocked { get; set; }

        [DataMember]
        public List<BackupVersionBrief> Versions { get; set; }

        /// <summary>
        /// Alias with no storage of its own: reads and writes go straight to
        /// SelectedBackupVersionDecrytionKey, so changing either changes both.
        /// </summary>
        public string CipherText
        {
            get => SelectedBackupVersionDecrytionKey;
            set => SelectedBackupVersionDecrytionKey = value;
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
