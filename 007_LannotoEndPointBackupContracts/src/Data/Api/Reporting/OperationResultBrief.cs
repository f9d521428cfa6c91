/*
 * Reports the outcome of one job operation: timestamps, status, sizes, duration, warnings and
 * errors, and the job, realm and backup location involved.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Reporting
{
	public class OperationResultBrief
	{
		public DateTime VersionTimeStamp { get; set; }

		public DateTime OperationTimeStamp { get; set; }

		public JobStatus Result { get; set; }

		public bool HasWarnings { get; set; }

		public long Duration { get; set; }

		public string DbErrorText { get; set; }

		/// <summary>
		/// Warnings and ErrorDetails have no initializers, so they stay null unless set;
		/// HasWarnings is a separate flag and is not derived from Warnings.
		/// </summary>
		public List<string> Warnings { get; set; }

		public JobOperationTypes JobOperationType { get; set; }

		public long OriginalSizeBytes { get; set; }

		public long CompressedBytes { get; set; }

		public List<ErrorDetails> ErrorDetails { get; set; }

		public long ChangedBytes { get; set; }

		public Guid JobId { get; set; }

		public Guid RealmId { get; set; }

		public RestoreTypes RestoreType { get; set; }

		/// <summary>
		/// Nullable, so a missing next backup time is null rather than DateTime.MinValue.
		/// </summary>
		public DateTime? NextBackupTimeStamp { get; set; }

		public UnavailableReason UnavailableReason { get; set; }

		public string BackupLocationPath { get; set; }

		/// <summary>
		/// The location type is stored as a plain int rather than an enum.
		/// </summary>
		public int BackupLocationType { get; set; }

		public string EncryptionKeyCheck { get; set; }
	}
}
