/*
 * Data contract enums for why an instruction is invalid, whether a connection is local or remote,
 * and how a paged request ended. Every member carries EnumMember, so each one is serialized by its
 * name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public enum InvalidInstructionReason
	{
		[EnumMember]
		InvalidInstruction,

		[EnumMember]
		NoBackupLocationSet,

		[EnumMember]
		NoSuccessfulLocalBackupTaken,

		[EnumMember]
		HostRequiresUpdate,

		[EnumMember]
		LicenseIssue,
	}

    /// <summary>
    /// Unknown is the first member, so it is the default value.
    /// </summary>
    [DataContract]
    public enum ConnectionType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Local,

        [EnumMember]
        Remote
    }

    [DataContract]
    public enum PagerStatus
    {
        [EnumMember]
        Success,

        [EnumMember]
        Limit,

        [EnumMember]
        Error,

        [EnumMember]
        Incomplete
    }
    
}
