/*
 * Serializable view of one managed host as reported to the client. It joins the host's identity
 * and connection details, cluster name, license and version details with its backup and offsite
 * copy results and a reconnect flag. Its ID comes from IIdentifiable.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.MspClient
{
	[DataContract]
	public class MspHost : IIdentifiable
	{
		/// <summary>
		/// Satisfies IIdentifiable.
		/// </summary>
		[DataMember]
		public string ID { get; set; }

		[DataMember]
		public string HostName { get; set; }

		[DataMember]
		public HostType HostType { get; set; }

		[DataMember]
		public string HostLabel { get; set; }

		[DataMember]
		public string HostAddress { get; set; }

		/// <summary>
		/// Only a boolean, with no details of that connection held here.
		/// </summary>
		[DataMember]
		public bool UseManagementServerConnection { get; set; }

		/// <summary>
		/// An enum, so an unset value serializes as its zero value.
		/// </summary>
		[DataMember]
		public FailedHostConnectionReason FailedHostConnectionReason { get; set; }

		[DataMember]
		public string ClusterName { get; set; }

		// License Details
		[DataMember]
		public LicenseDetails LicenseDetails { get; set; }

		[DataMember]
		public VersionDetails VersionDetails { get; set; }

		// Jobs Details
		[DataMember]
		public BackupStatus BackupStatus { get; set; }
		/// <summary>
		/// The backup and offsite copy times are nullable, so a host without a recorded time
		/// serializes them as nil rather than DateTime.MinValue.
		/// </summary>
		[DataMember]
		public DateTime? LastSuccessfulBackupTime { get; set; }
		[DataMember]
		public DateTime? LastBackupTime { get; set; }
		/// <summary>
		/// Kept apart from BackupStatus, so the offsite copy result can differ from the backup
		/// result.
		/// </summary>
		[DataMember]
		public OffsiteCopyStatus OffsiteCopyStatus { get; set; }
		[DataMember]
		public DateTime? LastSuccessfulOffsiteCopyTime { get; set; }
		[DataMember]
		public DateTime? LastOffsiteCopyTime { get; set; }

		/// <summary>
		/// Not nullable, so it is false unless it is set.
		/// </summary>
		[DataMember]
		public bool ReconnectRequired { get; set; }
	}
}
