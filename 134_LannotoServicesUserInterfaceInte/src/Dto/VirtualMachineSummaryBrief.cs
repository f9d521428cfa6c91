/*
 * Extends VirtualMachineBrief with what a summary view shows for one virtual machine: the last and
 * next backup and offsite copy, their results, sizes, durations and extra info, whether it is
 * configured, and its settings and schedule briefs. Times, sizes and durations are all strings, so
 * any formatting into display text happens before the object is serialized.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto {
	[DataContract]
	public class VirtualMachineSummaryBrief : VirtualMachineBrief {
		[DataMember]
		public string LastBackupResultIcon { get; set; }

		[DataMember]
		public string LastBackupResultText { get; set; }

		[DataMember]
		public string LastBackupTime { get; set; }

		[DataMember]
		public string LastBackupLocation { get; set; }

		[DataMember]
		public string NextBackupTime { get; set; }

		[DataMember]
		public string BackupSchedule { get; set; }

		[DataMember]
		public string TotalBackupSize { get; set; }

		[DataMember]
		public string LastBackupTransferSize { get; set; }

		[DataMember]
		public string LastBackupDuration { get; set; }

		[DataMember]
		public string LastBackupInfo { get; set; }

		[DataMember]
		public string LastOffsiteCopyResultIcon { get; set; }

		[DataMember]
		public string LastOffsiteCopyResultText { get; set; }

		[DataMember]
		public string LastOffsiteCopyTime { get; set; }

		[DataMember]
		public string LastOffsiteCopyLocation { get; set; }

		[DataMember]
		public string NextOffsiteCopyTime { get; set; }

		[DataMember]
		public string TotalOffsiteCopySize { get; set; }

		[DataMember]
		public string LastOffsiteCopyTransferSize { get; set; }

		[DataMember]
		public string LastOffsiteCopyDuration { get; set; }

		[DataMember]
		public string LastOffsiteCopyInfo { get; set; }

		[DataMember]
		public bool Configured { get; set; }

        [DataMember]
        public BackupSettingsBrief BackupSettingsBrief { get; set; }

        /// <summary>
        /// Despite the plural name, this holds a single BackupScheduleBrief, not a collection.
        /// </summary>
        [DataMember]
        public BackupScheduleBrief BackupScheduleBriefs { get; set; }
    }
}
