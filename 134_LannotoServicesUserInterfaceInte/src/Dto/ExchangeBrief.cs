/*
 * Data contracts for browsing and extracting Exchange mail: tree nodes for mailbox folders, email
 * previews and full emails, extraction requests and progress, paged and long-polled results, and
 * the backup stream to open. ExchangeItemIdBrief is the shared identifier that previews, tree
 * nodes and extraction candidates all carry, so an item picked in the tree or list can be sent
 * back as an extraction candidate. A long-poll result bundles a mailbox result and an email result
 * under one timestamp, and each of those has its own SimpleResponse.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ExchangeEmailPreviewBrief
	{
		[DataMember]
		public bool ContainsAttachments { get; set; }

		[DataMember]
		public string Subject { get; set; }

		[DataMember]
		public string From { get; set; }

		[DataMember]
		public string To { get; set; }

		/// <summary>
		/// Dates are plain strings, so any formatting is done by whoever fills the object, and
		/// DateSortable is a separate string set independently of Created.
		/// </summary>
		[DataMember]
		public string Created { get; set; }

		[DataMember]
		public string DateSortable { get; set; }

		[DataMember]
		public ExchangeItemIdBrief ExchangeItemIdBrief { get; set; }
	}

	[DataContract]
	public class ExchangeEmailBrief
	{
		[DataMember]
		public string HtmlBody { get; set; }

		[DataMember]
		public string PlainText { get; set; }

		[DataMember]
		public List<string> AttachmentFilenames { get; set; }

		[DataMember]
		public string Codepage { get; set; }

		[DataMember]
		public string InternetHeaders { get; set; }

		[DataMember]
		public string ClientSubmitTime { get; set; }

		[DataMember]
		public string Subject { get; set; }

		[DataMember]
		public string From { get; set; }

		[DataMember]
		public string To { get; set; }

		[DataMember]
		public string Created { get; set; }

		[DataMember]
		public string Type { get; set; }

		[DataMember]
		public string MimeFrom { get; set; }

		[DataMember]
		public string SmtpFrom { get; set; }

		[DataMember]
		public string MimeTo { get; set; }

		[DataMember]
		public string SmtpTo { get; set; }

		[DataMember]
		public bool HasAttachments { get; set; }
	}

	[DataContract]
	public class ExchangeExtractBrief
	{
		[DataMember]
		public List<ExchangeItemIdBrief> ExtractionCandidates { get; set; }
	}

	[DataContract]
	public class ExchangeExtractionProgressBrief
	{
		/// <summary>
		/// Every counter here is a uint, so values range from 0 to 4294967295 and cannot be
		/// negative, and nothing in this type caps Percentage at 100.
		/// </summary>
		[DataMember]
		public uint Percentage { get; set; }

		[DataMember]
		public uint Mailboxes { get; set; }

		[DataMember]
		public uint Folders { get; set; }

		[DataMember]
		public uint Messages { get; set; }

		[DataMember]
		public bool Running { get; set; }

		[DataMember]
		public bool HasErrors { get; set; }
	}

	[DataContract]
	public class ExchangeItemIdBrief
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string ParentId { get; set; }

		[DataMember]
		public string Types { get; set; }
	}

	/// <summary>
	/// Count and SubCount are independent ints filled by the producer, and nothing here ties them
	/// to each other or to Expandable.
	/// </summary>
	[DataContract]
	public class ExchangeTreeNodeBrief
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public ExchangeItemIdBrief ItemId { get; set; }

		[DataMember]
		public int Count { get; set; }

		[DataMember]
		public int SubCount { get; set; }

		[DataMember]
		public bool Expandable { get; set; }
	}

	[DataContract]
	public class ExchangeLongPollResult
	{
		[DataMember]
		public string Timestamp { get; set; }

		[DataMember]
		public ExchangeMailboxResult ExchangeMailboxResult { get; set; }

		[DataMember]
		public ExchangeEmailResult ExchangeEmailResult { get; set; }
	}

	[DataContract]
	public class ExchangeEmailResult
	{
		[DataMember]
		public List<ExchangeEmailPreviewBrief> Emails { get; set; }

		[DataMember]
		public SimpleResponse SimpleResponse { get; set; }
	}

	[DataContract]
	public class ExchangeMailboxResult
	{
		[DataMember]
		public List<ExchangeTreeNodeBrief> TreeNodes { get; set; }

		[DataMember]
		public SimpleResponse SimpleResponse { get; set; }
	}

	[DataContract]
	public class ExchangeMailboxBrief
	{
		[DataMember]
		public long VerificationToken { get; set; }

		[DataMember]
		public int LoadedMailCount { get; set; }

		[DataMember]
		public List<ExchangeTreeNodeBrief> Items { get; set; }
	}

	[DataContract]
	public class ExchangePagerResult
	{
		/// <summary>
		/// LastPage is nullable, so null is written as a nil element and stays distinct from 0
		/// after a round trip.
		/// </summary>
		[DataMember]
		public int? LastPage { get; set; }

		[DataMember]
		public int StartItemNumber { get; set; }

		[DataMember]
		public int EndItemNumber { get; set; }

		[DataMember]
		public PagerStatus PagerStatus { get; set; }

		/// <summary>
		/// Because Emails is an IEnumerable, a lazily built sequence is only enumerated when the
		/// serializer writes it, and any exception it throws surfaces during serialization.
		/// </summary>
		[DataMember]
		public IEnumerable<ExchangeEmailPreviewBrief> Emails { get; set; }
	}

	[DataContract]
	public class ExchangeStreamBrief
	{
		[DataMember]
		public string BackupDrivePath { get; set; }

		[DataMember]
		public string DtRestorePath { get; set; }

		[DataMember]
		public string Timestamp { get; set; }

		[DataMember]
		public string UtcTimestamp { get; set; }

		[DataMember]
		public string EdbLocation { get; set; }

		[DataMember]
		public bool Encrypted { get; set; }

		[DataMember]
		public string Password { get; set; }

		/// <summary>
		/// HostType is fully qualified from the shared contracts namespace, so both ends of the
		/// contract must reference that same type.
		/// </summary>
		[DataMember]
		public Lannoto.Vmb.SharedContracts.Data.Config.HostType HostType { get; set; }

		[DataMember]
		public string SerializedBackupVersionExtraInfo { get; set; }
	}
}
