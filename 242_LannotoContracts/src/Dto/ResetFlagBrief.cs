/*
 * Extends the VM contract with the reason a backup reset is required, given both as free text and
 * as a ResetBackupReason value, plus an IsPrimaryLocation flag.
 */
namespace Lannoto.Contracts.Dto
{
    using Lannoto.Store.Contracts;
    using System.Runtime.Serialization;

    [DataContract]
    public class ResetFlagBrief : VirtualMachineBrief
    {
        [DataMember]
        public string ResetReason { get; set; }

        [DataMember]
        public ResetBackupReason ResetRequiredReason { get; set; }

        [DataMember]
        public bool IsPrimaryLocation { get; set; }
    }
}
