using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: How do you want to restore the mailbox
	/// </summary>
	[DataContract]
	public enum Office365MailboxRestoreType
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0 and Pst is 4.
		/// </summary>
		[EnumMember]
		Unknown,
		/// <summary>
		/// Backup data exported to a zip archive.
		/// </summary>
		[EnumMember]
		ZipArchive,
		/// <summary>
		/// Restore mailbox over same mailbox.
		/// </summary>
		[EnumMember]
		SameMailbox,
		/// <summary>
		/// Restore mailbox into another existing mailbox.
		/// </summary>
		[EnumMember]
		OtherMailbox,
		/// <summary>
		/// Backup data exported to a PST archive for each mailbox.
		/// </summary>
		[EnumMember]
		Pst
	}
}
