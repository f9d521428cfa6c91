/*
 * Data contract reply that pairs an account identifier with a brief of the backup location
 * assigned to that account.
 */
using System;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class AccountBackupLocationResponse
    {
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }
    }
}
