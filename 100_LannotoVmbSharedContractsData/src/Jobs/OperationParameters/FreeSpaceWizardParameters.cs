/*
 * Parameters for a free-space operation on one backup location: its root folder, encryption keys,
 * and retention cutoff overrides given as full RetentionParameters entries.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// There is no RenderTo override, so only the base keys are rendered and these members appear
    /// only in serialized form.
    /// </summary>
    [DataContract]
    public class FreeSpaceWizardParameters : BaseOperationParameters
    {
        [DataMember]
        public  BackupLocation BackupLocation { get; set; }

        [DataMember]
        public RetentionParameters[] CutoffOverrides;

        [DataMember]
        public bool IsPrimaryBackupLocation;

        /// <summary>
        /// Specifying root folder: VmBackups, DonotDelete or DataIntegrity
        /// </summary>
        [DataMember]
        public string RootFolderName { get; set; }

        [DataMember]
        public List<string> AllEncryptionKeys { get; set; }
    }
}
