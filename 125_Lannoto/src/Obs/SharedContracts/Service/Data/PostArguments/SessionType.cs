using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	/// <summary>
	/// UnknownSession is 0, so an unset value reads as unknown, and the other values follow in
	/// order.
	/// </summary>
	[DataContract]
	public enum SessionType
	{
		[EnumMember]
		UnknownSession = 0,

		[EnumMember]
		BackupSession,

		[EnumMember]
		RestoreSession,

		[EnumMember]
		TestSession,

		[EnumMember]
		RetentionSession,

		[EnumMember]
		ReplicationSession,

		[EnumMember]
		FreeSpaceWizard,

		[EnumMember]
		ClientMetadataSession,

		/// <summary>
		/// A plain control session with no job of its own, e.g. to push retention policies.
		/// </summary>
		[EnumMember]
		Normal
	}
}
