/*
 * Carries a flat summary of one virtual machine's backup setup and latest job outcomes for the
 * user interface service. It is serialized through DataContract, so only properties marked
 * DataMember cross the wire. It has no logic beyond two computed flags taken from the schedule
 * lists; every other value is set by whoever builds the object. Several facts appear twice, as a
 * display string and as a long with the Raw suffix, and the first and second offsite copies each
 * get parallel fields, so a builder must fill each pair itself.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	/// <summary>
	/// With DataContract, serialization is opt-in: the two computed Has properties below carry no
	/// DataMember, so they are not sent, and a deserialized copy recomputes them from its own
	/// lists.
	/// </summary>
	[DataContract]
	public class SummaryVirtualMachineBrief
	{
		[DataMember]
		public bool Cmc { get; set; }
		[DataMember]
		public string ClusterId { get; set; }
		[DataMember]
		public string HostId { get; set; }
		[DataMember]
		public int HostType { get; set; }
		[DataMember]
		public string HostName { get; set; }
		[DataMember]
		public string HostLabel { get; set; }
		[DataMember]
		public string VirtualMachineSystemId { get; set; }
		[DataMember]
		public string VirtualMachineId { get; set; }
		[DataMember]
		public int VirtualMachineType { get; set; }
		[DataMember]
		public string VirtualMachineName {get;set;}
		[DataMember]
		public string VirtualMachineFullyQualifiedName { get; set; }
		[DataMember]
		public bool HasBackupLocation { get; set; }
		[DataMember]
		public bool HasOffsiteLocation { get; set; }

		[DataMember]
		public string BackupLocationPoolId { get; set; }
		[DataMember]
		public string BackupLocationLabel { get; set; }

		/// <summary>
		/// No initializer sets this or the other lists, so a new instance holds null.
		/// DataContractSerializer also does not run constructors, so a list missing from the
		/// payload stays null. Readers must check for null before iterating.
		/// </summary>
		[DataMember]
		public List<OffsiteLocationPoolSummary> OffsiteLocationPoolSummaries { get; set; }


		[DataMember]
		public int RetentionDays { get; set; }
		[DataMember]
		public int SecondaryRetentionDays { get; set; }
		[DataMember]
		public bool SecondaryRetentionIsImmutable { get; set; }
		/// <summary>
		/// Nullable, so null means no state was assigned, which differs from any enum value.
		/// </summary>
		[DataMember]
		public ImmutableState? ImmutableState { get; set; }
		[DataMember]
		public List<SummaryVirtualMachineBriefScheduleItem> BackupSchedules { get; set; }
		/// <summary>
		/// True only when the list exists and has at least one item. A null list and an empty list
		/// both give false, and a list of two schedules gives true.
		/// </summary>
		public bool HasBackupSchedule
		{
			get { return BackupSchedules != null && BackupSchedules.Count > 0; }
		}
		[DataMember]
		public List<SummaryVirtualMachineBriefScheduleItem> SandboxRestoreSettings { get; set; }
		/// <summary>
		/// Same null-or-empty test as HasBackupSchedule, applied to SandboxRestoreSettings, which
		/// uses the same item type.
		/// </summary>
		public bool HasSandboxRestoreSettings
		{
			get { return SandboxRestoreSettings != null && SandboxRestoreSettings.Count > 0; }
		}
		[DataMember]
		public bool Unconfigured { get; set; }
		[DataMember]
		public bool MarkedForDeletion { get; set; }
		/// <summary>
		/// These two ids are plain strings that nothing here ties to OffsiteLocationPoolSummaries,
		/// so keeping them consistent falls to the builder.
		/// </summary>
		[DataMember]
		public string FirstOffsiteLocationPoolId { get; set; }
		[DataMember]
		public string SecondOffsiteLocationPoolId { get; set; }
		/// <summary>
		/// Results are stored as bare ints, and this class neither defines their values nor limits
		/// their range.
		/// </summary>
		[DataMember]
		public int LastBackupResult { get; set; }
		[DataMember]
		public bool LastBackupHasWarnings { get; set; }
		[DataMember]
		public string LastBackupJobId { get; set; }
		[DataMember]
		public int LastOffsiteCopyResult { get; set; }
		[DataMember]
		public int LastSecondOffsiteCopyResult { get; set; }
		[DataMember]
		public bool LastOffsiteCopyHasWarnings { get; set; }
		[DataMember]
		public bool LastSecondOffsiteCopyHasWarnings { get; set; }
		[DataMember]
		public string LastOffsiteCopyJobId { get; set; }
		[DataMember]
		public string LastSecondOffsiteCopyJobId { get; set; }

		/// <summary>
		/// Each string here has a Raw long twin further down. The class does not derive one from
		/// the other, so changing one without the other leaves them out of step.
		/// </summary>
		[DataMember]
		public string LastAttemptedBackupResultClass { get; set; }
		[DataMember]
		public string LastAttemptedBackupResultText { get; set; }
		[DataMember]
		public string LastAttemptedBackupTime { get; set; }
		[DataMember]
		public string LastAttemptedBackupTransferSize { get; set; }
		[DataMember]
		public string LastAttemptedBackupDuration { get; set; }
		/// <summary>
		/// Raw values are longs, so large sizes and durations fit without overflowing an int.
		/// </summary>
		[DataMember]
		public long LastAttemptedBackupTransferSizeRaw { get; set; }
		[DataMember]
		public long LastAttemptedBackupDurationRaw { get; set; }
		[DataMember]
		public string LastAttemptedBackupLocation { get; set; }
		[DataMember]
		public string NextBackupTime { get; set; }
		[DataMember]
		public string TotalBackupSize { get; set; }
		[DataMember]
		public long TotalBackupSizeRaw { get; set; }
		[DataMember]
		public string LastSuccessfulBackupTime { get; set; }
		/// <summary>
		/// Unlike HasBackupSchedule, these Has flags are stored rather than computed. They can
		/// disagree with the time strings unless the builder sets both together.
		/// </summary>
		[DataMember]
		public bool HasSuccessfulBackup { get; set; }
		[DataMember]
		public bool HasAttemptedBackup { get; set; }
		[DataMember]
		public bool HasNextBackupTime { get; set; }

		/// <summary>
		/// Mirrors the primary backup fields, with a Second variant for each, so every change to
		/// one offsite set usually needs the matching change to the other.
		/// </summary>
		[DataMember]
		public string LastAttemptedOffsiteCopyResultClass { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyResultClass { get; set; }
		[DataMember]
		public string LastAttemptedOffsiteCopyResultText { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyResultText { get; set; }
		[DataMember]
		public string LastAttemptedOffsiteCopyTime { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyTime { get; set; }
		[DataMember]
		public string LastAttemptedOffsiteCopyTransferSize { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyTransferSize { get; set; }
		[DataMember]
		public string LastAttemptedOffsiteCopyDuration { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyDuration { get; set; }
		[DataMember]
		public long LastAttemptedOffsiteCopyTransferSizeRaw { get; set; }
		[DataMember]
		public long LastAttemptedSecondOffsiteCopyTransferSizeRaw { get; set; }
		[DataMember]
		public long LastAttemptedOffsiteCopyDurationRaw { get; set; }
		[DataMember]
		public long LastAttemptedSecondOffsiteCopyDurationRaw { get; set; }
		[DataMember]
		public string LastAttemptedOffsiteCopyLocation { get; set; }
		[DataMember]
		public string LastAttemptedSecondOffsiteCopyLocation { get; set; }
		[DataMember]
		public string NextOffsiteCopyTime { get; set; }
		[DataMember]
		public string TotalOffsiteCopySize { get; set; }
		[DataMember]
		public string TotalSecondOffsiteCopySize { get; set; }
		[DataMember]
		public long TotalOffsiteCopySizeRaw { get; set; }
		[DataMember]
		public long TotalSecondOffsiteCopySizeRaw { get; set; }
		[DataMember]
		public string LastSuccessfulOffsiteCopyTime { get; set; }
		[DataMember]
		public string LastSuccessfulSecondOffsiteCopyTime { get; set; }
		[DataMember]
		public bool HasSuccessfulOffsiteCopy { get; set; }
		[DataMember]
		public bool HasSuccessfulSecondOffsiteCopy { get; set; }
		[DataMember]
		public bool HasAttemptedOffsiteCopy { get; set; }
		[DataMember]
		public bool HasAttemptedSecondOffsiteCopy { get; set; }
		[DataMember]
		public bool HasNextOffsiteCopyTime { get; set; }


		/// <summary>
		/// HasProgress is a separate stored flag; nothing here clears ProgressText or CurrentJobId
		/// when it is false.
		/// </summary>
		[DataMember]
		public bool HasProgress { get; set; }
		[DataMember]
		public string ProgressText { get; set; }
		[DataMember]
		public string CurrentJobId { get; set; }
		[DataMember]
		public bool FilteredOut { get; set; }
		[DataMember]
		public bool Assignable { get; set; }
		[DataMember]
		public bool Selected { get; set; }
		[DataMember]
		public bool Preview { get; set; }
		[DataMember]
		public bool HasChanges { get; set; }
		[DataMember]
		public bool MarkedForUnassignment { get; set; }
		[DataMember]
		public bool MarkedForPrimaryUnassignment { get; set; }
		[DataMember]
		public bool UseEncryption { get; set; }
		[DataMember]
		public string CmcConfigurationTemplateVersionGuid { get; set; }
		[DataMember]
		public int CmcConfigurationTemplateStatus { get; set; }
		[DataMember]
		public string LastAttemptedTemplateAssignmentDate { get; set; }

		/// <summary>
		/// The four GFS values are plain ints with no checks here on range or on how they relate to
		/// each other.
		/// </summary>
		[DataMember]
		public int GfsArchivalPolicy { get; set; }
		[DataMember]
		public int GfsArchiveWeekly { get; set; }
		[DataMember]
		public int GfsArchiveMonthly { get; set; }
		[DataMember]
		public int GfsArchiveYearly { get; set; }
		/// <summary>
		/// The flag and the text are set independently, so the text may be filled even when
		/// CdpEnabled is false.
		/// </summary>
		[DataMember]
		public bool CdpEnabled { get; set; }
		[DataMember]
		public string CdpVerboseString { get; set; }
	}

}
