using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Base restore parameters shared by disk, instant boot and offsite restores.
    /// </summary>
    [DataContract]
    public class RestoreParameters : BaseOperationParameters
    {
        /// <summary>
        /// Cache for the parsed SerializedExtraInformation. It is filled on the first read of
        /// RestoreAdditionalInformation.
        /// </summary>
        private RestoreAdditionalInformation _restoreAdditionalInformation;

        /// <summary>
        /// The backup location to read the data from
        /// </summary>
        [DataMember]
        public BackupLocation RestoreFromLocation { get; set; }

        /// <summary>
        /// Restore operations might have specified a specific moment 
        /// to restore back to, this is that moment 
        /// </summary>
        [DataMember]
        public DateTime VersionTime { get; set; }

        /// <summary>
        /// The version format that will be used in the restore process
        /// </summary>
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        /// <summary>
        /// The name of a restored VM object, in case that object already exists
        /// </summary>
        [DataMember]
        public string OldRestoreVmName { get; set; }

        /// <summary>
        /// The name of the new Vm object that was created when restoring
        /// </summary>
        [DataMember]
        public string NewRestoreVmName { get; set; }

        /// <summary>
        /// The decryption key used to decrypt encrypted data for the current restore operation
        /// </summary>
        [DataMember]
        public string DecryptionKey { get; set; }

        /// <summary>
        /// If set to true, the engine will attempt to load the decryption key from the local Config file rather than use the one 
        /// set in the [DecryptionKey] property. If a key is not located in the config file and [DecryptionKey] is empty, the 
        /// restore operation will not be able to decrypt encrypted data sets and thus fail
        /// </summary>
        [DataMember]
        public bool LoadDecryptionKeyFromConfig { get; set; }

        /// <summary>
        /// Determines whether or not restore operations should overwrite existing backup sets
        /// </summary>
        [DataMember]
        public bool Overwrite { get; set; }

        /// <summary>
        /// Indicates whether the nic network card should ne disabled on restore into a host
        /// </summary>
        [DataMember]
        public bool DisableNicCard { get; set; }

        /// <summary>
        /// Indicates if production restore will use an alternate node
        /// </summary>
        [DataMember]
        public HostBase RestoreToHost { get; set; }

        [DataMember]
        public string DataStoreName { get; set; }

        [DataMember]
        public string MainRestorePath { get; set; }

        [DataMember]
        public string VhdRestorePath { get; set; }

        /// <summary>
        /// Indicates if the restore procedure will be a sandbox production restore
        /// </summary>
        [DataMember]
        public bool SandboxRestore { get; set; }

        /// <summary>
        /// Indicates if the restore procedure will verify computed vs saved checksum
        /// </summary>
        [DataMember]
        public bool RestoreWithChecksumVerifications { get; set; }

        /// <summary>
        /// Flag that can toggle whether free space should be calculated for the specific location
        /// Used for RotationContainers
        /// </summary>
        [DataMember]
        public bool FreeSpaceOverride { get; set; }

        /// <summary>
        /// Contains serialized information that is passed by DRS along with the restore request.
        /// </summary>
        [DataMember]
        public string SerializedExtraInformation { get; set; }
        /// <summary>
        /// Parsed lazily from SerializedExtraInformation and then cached. If the string is null,
        /// this returns null and nothing is cached.
        /// </summary>
        public RestoreAdditionalInformation RestoreAdditionalInformation
        {
            get
            {
                // Later changes to SerializedExtraInformation are ignored once the cache holds a
                // value.
                if (_restoreAdditionalInformation == null && SerializedExtraInformation != null)
                {
                    _restoreAdditionalInformation = RestoreAdditionalInformation.Deserialize(SerializedExtraInformation);
                }

                return _restoreAdditionalInformation;
            }
        }

        /// <summary>
        /// Logs the restore settings, but never logs the decryption key itself.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.RestoreFromLocation)] = this.RestoreFromLocation;
            props[nameof(this.VersionTime)] = this.VersionTime;
            props[nameof(this.BackupVersionFormat)] = this.BackupVersionFormat;
            props[nameof(this.OldRestoreVmName)] = this.OldRestoreVmName;
            props[nameof(this.NewRestoreVmName)] = this.NewRestoreVmName;
            // Only whether a key is present is rendered, under the key "DecryptionKey populated".
            // Both null and an empty string render as false.
            props[nameof(this.DecryptionKey) + " populated"] = !string.IsNullOrEmpty(this.DecryptionKey);
            props[nameof(this.LoadDecryptionKeyFromConfig)] = this.LoadDecryptionKeyFromConfig;
            props[nameof(this.Overwrite)] = this.Overwrite;
            props[nameof(this.DisableNicCard)] = this.DisableNicCard;
            // The target host is reduced to its HostName, and it renders as null when no host is
            // set.
            props[nameof(this.RestoreToHost)] = this.RestoreToHost?.HostName;
            props[nameof(this.DataStoreName)] = this.DataStoreName;
            props[nameof(this.MainRestorePath)] = this.MainRestorePath;
            props[nameof(this.VhdRestorePath)] = this.VhdRestorePath;
            props[nameof(this.SandboxRestore)] = this.SandboxRestore;
            props[nameof(this.RestoreWithChecksumVerifications)] = this.RestoreWithChecksumVerifications;
            props[nameof(this.FreeSpaceOverride)] = this.FreeSpaceOverride;
            props[nameof(this.SerializedExtraInformation)] = this.SerializedExtraInformation;
            // The cached object is rendered only if RestoreAdditionalInformation was already read.
            // Rendering never triggers the parse.
            if (_restoreAdditionalInformation != null)
            {
                props[nameof(this.RestoreAdditionalInformation)] = this._restoreAdditionalInformation;
            }
        }
    }
}
