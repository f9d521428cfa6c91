/*
 * Holds the contracts for a virtual machine's summary: schedule items, offsite pool summaries, the
 * full SummaryVirtualMachineBrief with its last and next job outcomes, and the reduced
 * SummaryVirtualMachineBaseBrief. Both machine briefs keep schedule assignments as lists of
 * SummaryVirtualMachineBriefScheduleItem. They report whether any item is assigned through
 * computed, unserialized properties that treat a null list as empty. Most job outcomes appear
 * twice, as a display string and as a raw long, and nothing here derives one from the other, so
 * whoever fills the object must keep each pair consistent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Dto
{
	/// <summary>
	/// One schedule's link to a machine. Assigned is what the Has* properties count, and Changed
	/// records an edit separately from it.
	/// </summary>
	[DataContractAttribute]
	public class SummaryVirtualMachineBriefScheduleItem
	{
		[DataMemberAttribute]
		public string ScheduleId { get; set; }
		[DataMemberAttribute]
		public bool Assigned { get; set; }
		[DataMemberAttribute]
		public bool Changed { get; set; }
	}

	/// <summary>
	/// One offsite pool tied to a machine, with its label and a flag for pending removal of that
	/// pool.
	/// </summary>
	[DataContractAttribute]
	public class OffsiteLocationPoolSummary
	{
		[DataMemberAttribute]
		public string OffsiteLocationPoolId { get; set; }
		[DataMemberAttribute]
		public string OffsiteLocationLabel { get; set; }
		[DataMemberAttribute]
		public bool MarkedForOffsiteUnassignment { get; set; }
	}

	/// <summary>
	/// Full per-machine summary covering host fields, location pools, retention, schedules, backup
	/// and offsite-copy results, progress, edit flags and template fields. Offsite copy data is
	/// mirrored by Second* fields, next to FirstOffsiteLocationPoolId and
	/// SecondOffsiteLocationPoolId.
	/// </summary>
	[DataContractAttribute]
	public class SummaryVirtualMachineBrief
	{
		//CMC
		[DataMemberAttribute]
		public bool Cmc { get; set; }

		//Host Level
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string HostId { get; set; }
		[DataMemberAttribute]
		public int HostType { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }

		//VM Level
		[DataMemberAttribute]
		public string VirtualMachineSystemId { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineId { get; set; }
		[DataMemberAttribute]
		public int VirtualMachineType { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineName { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineFullyQualifiedName { get; set; }
		/// <summary>
		/// These flags are stored, unlike in SummaryVMBaseBrief where they are derived. Nothing
		/// here ties HasBackupLocation to BackupLocationPoolId or HasOffsiteLocation to the offsite
		/// pool fields, so set them together.
		/// </summary>
		[DataMemberAttribute]
		public bool HasBackupLocation { get; set; }
		[DataMemberAttribute]
		public bool HasOffsiteLocation { get; set; }
		[DataMemberAttribute]
		public string BackupLocationPoolId { get; set; }
		[DataMemberAttribute]
		public string BackupLocationLabel { get; set; }
		/// <summary>
		/// No constructor initializes this list, so it stays null until set.
		/// </summary>
		[DataMemberAttribute]
		public List<OffsiteLocationPoolSummary> OffsiteLocationPoolSummaries { get; set; }
		[DataMemberAttribute]
		public int RetentionDays { get; set; }
		[DataMemberAttribute]
		public int SecondaryRetentionDays { get; set; }
		[DataMemberAttribute]
		public bool SecondaryRetentionIsImmutable { get; set; }
		/// <summary>
		/// Nullable, so null means no state was supplied, which is distinct from every
		/// ImmutableState value.
		/// </summary>
		[DataMemberAttribute]
		public ImmutableState? ImmutableState { get; set; }
		[DataMemberAttribute]
		public List<SummaryVirtualMachineBriefScheduleItem> BackupSchedules { get; set; }
		/// <summary>
		/// Not a data member, so it is recomputed from BackupSchedules on each read instead of
		/// being serialized. A null list counts as empty and gives false; items [Assigned=false,
		/// Assigned=true] give true, because one assigned item is enough.
		/// </summary>
		public bool HasBackupSchedule => (BackupSchedules ?? new List<SummaryVirtualMachineBriefScheduleItem>()).Any(item => item.Assigned);
		[DataMemberAttribute]
		public List<SummaryVirtualMachineBriefScheduleItem> SandboxRestoreSettings { get; set; }
		/// <summary>
		/// Same rule as HasBackupSchedule, applied to SandboxRestoreSettings.
		/// </summary>
		public bool HasSandboxRestoreSettings => (SandboxRestoreSettings ?? new List<SummaryVirtualMachineBriefScheduleItem>()).Any(item => item.Assigned);
		[DataMemberAttribute]
		public bool Unconfigured { get; set; }
		[DataMemberAttribute]
		public bool MarkedForDeletion { get; set; }
		/// <summary>
		/// Plain ID strings kept beside OffsiteLocationPoolSummaries; the class does not check that
		/// they match entries in that list.
		/// </summary>
		[DataMemberAttribute]
		public string FirstOffsiteLocationPoolId { get; set; }
		[DataMemberAttribute]
		public string SecondOffsiteLocationPoolId { get; set; }
		/// <summary>
		/// Result codes are plain ints whose meaning is not defined in this class, and the matching
		/// *HasWarnings flags are set separately.
		/// </summary>
		[DataMemberAttribute]
		public int LastBackupResult { get; set; }
		[DataMemberAttribute]
		public bool LastBackupHasWarnings { get; set; }
		[DataMemberAttribute]
		public string LastBackupJobId { get; set; }
		[DataMemberAttribute]
		public int LastOffsiteCopyResult { get; set; }
		[DataMemberAttribute]
		public int LastSecondOffsiteCopyResult { get; set; }
		[DataMemberAttribute]
		public bool LastOffsiteCopyHasWarnings { get; set; }
		[DataMemberAttribute]
		public bool LastSecondOffsiteCopyHasWarnings { get; set; }
		[DataMemberAttribute]
		public string LastOffsiteCopyJobId { get; set; }
		[DataMemberAttribute]
		public string LastSecondOffsiteCopyJobId { get; set; }
		/// <summary>
		/// HasAttemptedBackup, HasSuccessfulBackup and HasNextBackupTime are separate flags, not
		/// computed from whether these strings are filled.
		/// </summary>
		[DataMemberAttribute]
		public string LastAttemptedBackupResultClass { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedBackupResultText { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedBackupTime { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedBackupTransferSize { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedBackupDuration { get; set; }
		/// <summary>
		/// Numeric counterparts of the size and duration strings above; keep each pair in step when
		/// filling the brief.
		/// </summary>
		[DataMemberAttribute]
		public long LastAttemptedBackupTransferSizeRaw { get; set; }
		[DataMemberAttribute]
		public long LastAttemptedBackupDurationRaw { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedBackupLocation { get; set; }
		[DataMemberAttribute]
		public string NextBackupTime { get; set; }
		[DataMemberAttribute]
		public string TotalBackupSize { get; set; }
		[DataMemberAttribute]
		public long TotalBackupSizeRaw { get; set; }
		[DataMemberAttribute]
		public string LastSuccessfulBackupTime { get; set; }
		[DataMemberAttribute]
		public bool HasSuccessfulBackup { get; set; }
		[DataMemberAttribute]
		public bool HasAttemptedBackup { get; set; }
		[DataMemberAttribute]
		public bool HasNextBackupTime { get; set; }
		/// <summary>
		/// Offsite copy fields come in pairs: the plain name for the first copy and Second* for the
		/// second, each with string and raw long forms like the backup fields.
		/// </summary>
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyResultClass { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyResultClass { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyResultText { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyResultText { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyTime { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyTime { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyTransferSize { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyTransferSize { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyDuration { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyDuration { get; set; }
		[DataMemberAttribute]
		public long LastAttemptedOffsiteCopyTransferSizeRaw { get; set; }
		[DataMemberAttribute]
		public long LastAttemptedSecondOffsiteCopyTransferSizeRaw { get; set; }
		[DataMemberAttribute]
		public long LastAttemptedOffsiteCopyDurationRaw { get; set; }
		[DataMemberAttribute]
		public long LastAttemptedSecondOffsiteCopyDurationRaw { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedOffsiteCopyLocation { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedSecondOffsiteCopyLocation { get; set; }
		[DataMemberAttribute]
		public string NextOffsiteCopyTime { get; set; }
		[DataMemberAttribute]
		public string TotalOffsiteCopySize { get; set; }
		[DataMemberAttribute]
		public string TotalSecondOffsiteCopySize { get; set; }
		[DataMemberAttribute]
		public long TotalOffsiteCopySizeRaw { get; set; }
		[DataMemberAttribute]
		public long TotalSecondOffsiteCopySizeRaw { get; set; }
		[DataMemberAttribute]
		public string LastSuccessfulOffsiteCopyTime { get; set; }
		[DataMemberAttribute]
		public string LastSuccessfulSecondOffsiteCopyTime { get; set; }
		[DataMemberAttribute]
		public bool HasSuccessfulOffsiteCopy { get; set; }
		[DataMemberAttribute]
		public bool HasSuccessfulSecondOffsiteCopy { get; set; }
		[DataMemberAttribute]
		public bool HasAttemptedOffsiteCopy { get; set; }
		[DataMemberAttribute]
		public bool HasAttemptedSecondOffsiteCopy { get; set; }
		[DataMemberAttribute]
		public bool HasNextOffsiteCopyTime { get; set; }
		/// <summary>
		/// HasProgress is set independently of ProgressText and CurrentJobId.
		/// </summary>
		[DataMemberAttribute]
		public bool HasProgress { get; set; }
		[DataMemberAttribute]
		public string ProgressText { get; set; }
		[DataMemberAttribute]
		public string CurrentJobId { get; set; }
		[DataMemberAttribute]
		public bool FilteredOut { get; set; }
		/// <summary>
		/// These selection and edit flags share their names with the ones in SummaryVMBaseBrief and
		/// SummaryVirtualMachineBaseBrief.
		/// </summary>
		[DataMemberAttribute]
		public bool Assignable { get; set; }
		[DataMemberAttribute]
		public bool Selected { get; set; }
		[DataMemberAttribute]
		public bool Preview { get; set; }
		[DataMemberAttribute]
		public bool HasChanges { get; set; }
		[DataMemberAttribute]
		public bool MarkedForUnassignment { get; set; }
		[DataMemberAttribute]
		public bool MarkedForPrimaryUnassignment { get; set; }
		[DataMemberAttribute]
		public bool UseEncryption { get; set; }
		
		// CMC
		[DataMemberAttribute]
		public string CmcConfigurationTemplateVersionGuid { get; set; }
		[DataMemberAttribute]
		public int CmcConfigurationTemplateStatus { get; set; }
		[DataMemberAttribute]
		public string LastAttemptedTemplateAssignmentDate { get; set; }

		/// <summary>
		/// The policy and the weekly, monthly and yearly counts are plain ints whose units are not
		/// defined here.
		/// </summary>
		[DataMemberAttribute]
		public int GfsArchivalPolicy { get; set; }
		[DataMemberAttribute]
		public int GfsArchiveWeekly { get; set; }
		[DataMemberAttribute]
		public int GfsArchiveMonthly { get; set; }
		[DataMemberAttribute]
		public int GfsArchiveYearly { get; set; }
		/// <summary>
		/// Non-nullable here, so false and unset look the same, unlike the bool? CdpEnabled of
		/// SummaryVirtualMachineReplicationBrief.
		/// </summary>
		[DataMemberAttribute]
		public bool CdpEnabled { get; set; }
		[DataMemberAttribute]
		public string CdpVerboseString { get; set; }
	}

	/// <summary>
	/// Class used in the new Summary API that excludes some properties that are no longer relevant in the context
	/// of the new Summary API
	/// </summary>
	[DataContractAttribute]
	public class SummaryVirtualMachineBaseBrief
	{
		//Host Level
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string HostId { get; set; }
		[DataMemberAttribute]
		public int HostType { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }

		//VM Level
		[DataMemberAttribute]
		public string VirtualMachineSystemId { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineId { get; set; }
		[DataMemberAttribute]
		public int VirtualMachineType { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineName { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineFullyQualifiedName { get; set; }
		/// <summary>
		/// These flags are stored here, unlike the computed ones of SummaryVMBaseBrief, and this
		/// class has no pool ID fields to derive them from.
		/// </summary>
		[DataMemberAttribute]
		public bool HasBackupLocation { get; set; }
		[DataMemberAttribute]
		public bool HasOffsiteLocation { get; set; }
		[DataMemberAttribute]
		public List<SummaryVirtualMachineBriefScheduleItem> SandboxRestoreSettings { get; set; }
		/// <summary>
		/// Not serialized; a null list counts as empty, and the result is true once any item is
		/// Assigned.
		/// </summary>
		public bool HasSandboxRestoreSettings { get { return ( SandboxRestoreSettings ?? new List<SummaryVirtualMachineBriefScheduleItem>() ).Any( item => item.Assigned ); } }
		[DataMemberAttribute]
		public bool FilteredOut { get; set; }
		[DataMemberAttribute]
		public bool Assignable { get; set; }
		[DataMemberAttribute]
		public bool Selected { get; set; }
		[DataMemberAttribute]
		public bool Preview { get; set; }
		[DataMemberAttribute]
		public bool HasChanges { get; set; }
		[DataMemberAttribute]
		public bool MarkedForUnassignment { get; set; }
	}
}
