/*
 * Data-contract reasons an instruction is invalid: a generic case, no backup location, no
 * successful local backup, a host needing an update, or a licence problem.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
[DataContract]
    public enum InvalidInstructionReason {
		[EnumMember]
		InvalidInstruction,

		[EnumMember]
		NoBackupLocationSet,

		[EnumMember]
		NoSuccessfulLocalBackupTaken,

		[EnumMember]
		HostRequiresUpdate,

        [EnumMember]
        LicenseIssue
	}
}
