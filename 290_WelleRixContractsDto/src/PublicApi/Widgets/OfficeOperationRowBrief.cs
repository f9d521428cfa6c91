/*
 * One row describing an Office operation: the entity, job type, warnings, source mailbox, start
 * and end times, result and error codes, plus restore destination details and download links with
 * an optional expiry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
	[DataContract]
	public class OfficeOperationRowBrief
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string EntityName { get; set; }

		[DataMember]
		public Office365JobType JobOperationType { get; set; }

		[DataMember]
		public OfficeRestoreWarning Warnings { get; set; }

		[DataMember]
		public string SourceMailboxName { get; set; }

		[DataMember]
		public DateTime TimeStarted { get; set; }

		[DataMember]
		public DateTime TimeEnded { get; set; }

		[DataMember]
		public OperationResult OperationResult { get; set; }

		[DataMember]
		public List<string> ErrorCodes { get; set; }

		#region  Restore properties

		/// <summary>
		/// Nullable, so a row may carry no restore type; the destination strings and
		/// DestinationToRoot below may likewise stay null.
		/// </summary>
		[DataMember]
		public MailboxRestoreDestination? RestoreType { get; set; }

		[DataMember]
		public string DestinationSmtp { get; set; }

		[DataMember]
		public string DestinationMailboxName { get; set; }

		[DataMember]
		public string DestinationSubFolder { get; set; }

		[DataMember]
		public bool? DestinationToRoot { get; set; }

		#endregion

		/// <summary>
		/// Not nullable, unlike RestoreType, so it takes the enum's zero value when unset.
		/// </summary>
		[DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }

		[DataMember]
		public List<string> DownloadLinks { get; set; }

		/// <summary>
		/// Nullable, so the links may come without an expiry date.
		/// </summary>
		[DataMember]
		public DateTime? DownloadLinksExpiryDate { get; set; }
	}
}
