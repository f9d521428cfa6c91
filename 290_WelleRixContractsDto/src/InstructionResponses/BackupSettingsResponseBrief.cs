/*
 * Data contract summary of backup settings: the backup location pools, whether a master encryption
 * key is set, and whether multiple offsite copy locations are enabled.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class BackupSettingsResponseBrief
    {
        [DataMember]
        public List<BackupLocationPoolBrief> Pools { get; set; }

        [DataMember]
        public bool MasterEncryptionKeySet { get; set; }

        [DataMember]
        public bool MultipleOffsiteCopyLocationsEnabled { get; set; }
    }
}
