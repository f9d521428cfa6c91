/*
 * Sorts file names and device paths for virtual machine storage by extension or prefix, and
 * declares the enums used by the backup, replication, host, job and message data contracts.
 * GetFileType is the one place that maps an extension to a FileType. Every Is... predicate except
 * IsPassthroughDisk reaches it, directly or through another predicate, and tests the result
 * against a fixed set of members. To support a new extension, add an enum member and a case, then
 * decide which predicates should include it. The helpers keep no state, and most enums carry
 * DataContract and EnumMember so DataContractSerializer writes them by member name.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.Serialization;

namespace Lannoto.Base.Utilities.SourceFileTypes
{
    /// <summary>
    /// Stateless helpers that take a file name or path string and answer yes or no. Apart from
    /// IsPassthroughDisk, each one looks only at the last extension, so the same string gives the
    /// same answer whatever directory it sits in.
    /// </summary>
    public static class SourceFileTypes
    {
        /// <summary>
        /// Members have no explicit values, so each one's number is its position from zero:
        /// TypeOther is 12 and TypeVhdpmem is 15. Inserting a member anywhere but the end shifts
        /// the numbers of every member after it.
        /// </summary>
        public enum FileType
        {
            TypeXml,
            TypeConfig,
            TypeHvConfig,  // Hyper-V 2016 config file
            TypeHvRuntime,  // Hyper-V 2016 runtime save file
            TypeVsv,
            TypeBin,
            TypeIso,
            TypeVhd,
            TypeAvhd,
            TypeVhdx,
            TypeAvhdx,
            TypeVmdk,
            TypeOther,
            TypeVfd,
            TypeVmgs,
            TypeVhdpmem
        }

        /// <summary>
        /// Takes the extension that Path.GetExtension returns, lower-cases it and switches on it.
        /// Only the final extension counts: "Disk01.VHDX" gives ".VHDX", then ".vhdx", then
        /// TypeVhdx, while "disk.vhdx.bak" gives ".bak" and falls to TypeOther.
        /// </summary>
        public static FileType GetFileType(string fileName)
        {
            string pathExtension = Path.GetExtension(fileName);
            // A null name, a name with no dot, a name ending in a dot, or a root such as "C:\"
            // leaves the extension null or empty, and all of these are reported as TypeOther
            // rather than raising an error.
            if (String.IsNullOrEmpty(pathExtension)) return FileType.TypeOther; // root paths will get here.

            // Lower-casing lets the case labels be written once in lower case and still match
            // names in any capitalisation.
            switch (pathExtension.ToLower())
            {
                case ".xml":
                    return FileType.TypeXml;

                case ".cfg":
                    return FileType.TypeConfig;

                case ".vsv":
                    return FileType.TypeVsv;

                case ".bin":
                    return FileType.TypeBin;

                case ".iso":
                    return FileType.TypeIso;

                case ".vhd":
                    return FileType.TypeVhd;

                case ".avhd":
                    return FileType.TypeAvhd;

                case ".vhdx":
                    return FileType.TypeVhdx;
                case ".avhdx":
                    return FileType.TypeAvhdx;

                case ".vmdk":
                    return FileType.TypeVmdk;

                case ".vmcx":
                    return FileType.TypeHvConfig;

                case ".vmrs":
                    return FileType.TypeHvRuntime;

                case ".vfd":
                    return FileType.TypeVfd;

                case ".vmgs":
                    return FileType.TypeVmgs;

                case ".vhdpmem":
                    return FileType.TypeVhdpmem;

                // Any extension not listed, including ".vmx" style names not covered by a case,
                // becomes TypeOther, which none of the predicates below accept.
                default:
                    return FileType.TypeOther;
            }
        }

        /// <summary>
        /// True only for ".cfg". IsConfigFile also accepts TypeConfig, so any name that passes here
        /// passes there too.
        /// </summary>
        public static bool IsVmwareConfigFile(string fileName)
        {
            var ft = GetFileType(fileName);

            return ft == FileType.TypeConfig;
        }

        /// <summary>
        /// Accepts both base and snapshot disk formats (vhd, avhd, vhdx, avhdx, vmdk), not just the
        /// a-prefixed ones. This is the same set that IsFileVmDisk accepts, reached through a
        /// different route.
        /// </summary>
        public static bool IsFileDeltaType(string fileName)
        {
            var ft = GetFileType(fileName);

            switch (ft)
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                case FileType.TypeVmdk:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same disk types as IsFileDeltaType minus TypeVmdk, so "x.vmdk" is a delta type here but
        /// not change-block trackable.
        /// </summary>
        public static bool IsFileChangeBlockTrackable(string fileName)
        {
            var fileType = GetFileType(fileName);

            switch (fileType)
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the a-prefixed formats count as differencing disks: "snap.avhdx" is true,
        /// "base.vhdx" is false.
        /// </summary>
        public static bool IsHyperVDifferencingDisk(string fileName)
        {
            var fileType = GetFileType(fileName);

            if (fileType == FileType.TypeAvhd ||
                fileType == FileType.TypeAvhdx)
                return true;

            return false;
        }

        /// <summary>
        /// Accepts exactly the same four types as IsFileChangeBlockTrackable. The two are separate
        /// switches, so a change to one does not carry over to the other.
        /// </summary>
        public static bool IsFileHyperVDisk(string fileName)
        {
            var ft = GetFileType(fileName);

            switch (ft)
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for ".vmdk" alone.
        /// </summary>
        public static bool IsFileVmwareDisk(string fileName)
        {
            var ft = GetFileType(fileName);

            if (ft == FileType.TypeVmdk)
                return true;

            return false;
        }

        /// <summary>
        /// Union of the two disk families. The || short-circuits, so a Hyper-V disk name is parsed
        /// once and any other name is parsed twice.
        /// </summary>
        public static bool IsFileVmDisk(string fileName)
        {
            return IsFileHyperVDisk(fileName) || IsFileVmwareDisk(fileName);
        }

        // .xml is kept for hyper-v
        public static bool IsConfigFile(string fileName)
        {
            // Accepts the plain ".xml", ".cfg" and ".vmcx" types. ".xml" counts here whatever the
            // file actually holds, since only the extension is checked.
            var ft = GetFileType(fileName);

            return ft == FileType.TypeXml ||
               ft == FileType.TypeConfig ||
                   ft == FileType.TypeHvConfig;
        }

        /// <summary>
        /// True only when the last extension is ".iso", in any case.
        /// </summary>
        public static bool IsIsoFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeIso;
        }
        /// <summary>
        /// True only when the last extension is ".vfd".
        /// </summary>
        public static bool IsVirtualFloppyFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeVfd;
        }
        /// <summary>
        /// Does not look at the extension. It is a case-insensitive prefix test on the raw string,
        /// so "scsi\disk" and "USBSTOR\x" both match, while a name with a leading space or path
        /// before the prefix does not. A null path throws NullReferenceException from the first
        /// StartsWith call.
        /// </summary>
        public static bool IsPassthroughDisk(string path)
        {
            return path.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("IDE", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("SCSI", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("MPIO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runtime state files: ".vsv", ".bin" and ".vmrs". ".vmgs" is not included here and is
        /// answered by IsVmStateFile instead.
        /// </summary>
        public static bool IsRuntimeFile(string fileName)
        {
            var ft = GetFileType(fileName);

            return ft == FileType.TypeVsv ||
                   ft == FileType.TypeBin ||
                   ft == FileType.TypeHvRuntime;
        }

        /// <summary>
        /// True only for ".vmgs". That type is also one of the three accepted by
        /// IsHyperV2016OrLaterVmFile.
        /// </summary>
        public static bool IsVmStateFile(string filename)
        {
            return GetFileType(filename) == FileType.TypeVmgs;
        }

        /// <summary>
        /// Groups the formats tagged with the Hyper-V 2016 comments on the enum (vmcx, vmrs), plus
        /// vmgs.
        /// </summary>
        public static bool IsHyperV2016OrLaterVmFile(string fileName)
        {
            var ft = GetFileType(fileName);

            return ft == FileType.TypeHvConfig ||
                   ft == FileType.TypeHvRuntime ||
                   ft == FileType.TypeVmgs;
        }

        /// <summary>
        /// Returns the same answer as IsHyperV2016OrLaterVmFile for every input, because it simply
        /// calls it.
        /// </summary>
        public static bool IsHyperV2016VmFile(string fileName)
        {
            return IsHyperV2016OrLaterVmFile(fileName);
        }

        /// <summary>
        /// Only the ".vhd" and ".avhd" formats. The x-suffixed versions return false here even
        /// though IsFileHyperVDisk accepts them.
        /// </summary>
        public static bool IsHyperVLegacyVHD(string fileName)
        {
            var ft = GetFileType(fileName);

            return ft == FileType.TypeVhd ||
                   ft == FileType.TypeAvhd;
        }

        /// <summary>
        /// True only for ".vhdpmem", which no other predicate in the class accepts.
        /// </summary>
        public static bool IsVhdpmemFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeVhdpmem;
        }
    }
}

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// Unknown is 0, so a field of this type that was never set reads as Unknown.
    /// </summary>
    [DataContract]
    public enum BackupCbtStatus
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        CbtUnavailable = 1,
        [EnumMember]
        CbtAvailable = 2,
        [EnumMember]
        CbtUserDisabled = 3,
        [EnumMember]
        CbtNotSupported = 4,
        [EnumMember]
        CbtGetChangedBlocksFailed = 5,
        [EnumMember]
        CbtAvailableStealth = 6,
        [EnumMember]
        CbtFaultedState = 7,
        [EnumMember]
        CbtNonTrackableFile = 8,
        [EnumMember]
        CbtFileNotTrackedByDriver = 9,
        [EnumMember]
        CbtPreviousChangeIdMissing = 10,
        [EnumMember]
        CbtValidationFailed = 11,
    }
}

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown rather than as either consistency level.
    /// </summary>
    [DataContract]
    public enum BackupHistoryConsistencyType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        ApplicationConsistent = 1,
        [EnumMember]
        CrashConsistent = 2,
    }
}

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// NotVerified is 0, so a default value means not verified.
    /// </summary>
    [DataContract]
    public enum BackupVerificationStatus
    {
        [EnumMember]
        NotVerified = 0,
        [EnumMember]
        Verified = 1,
        [EnumMember]
        VerificationFailed = 2,
        [EnumMember]
        NotRequired = 3,
    }
}

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// The numbers do not follow the names: Version5 is 0 and Version7 is 1, so code that stores or
    /// compares the number must not read it as a version.
    /// </summary>
    [DataContract]
    public enum BackupVersionFormat
    {
        [EnumMember]
        Version5 = 0,
        [EnumMember]
        Version7 = 1,
    }
}

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// None is 0, so a default value reports no reason.
    /// </summary>
    [DataContract]
    public enum RestoreDiskNotSupportedReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        IncompatibleProductVersion = 1,
        [EnumMember]
        FileNotRestoreable = 2,
    }
}

namespace Lannoto.Contracts.Data.CBT
{
    public enum ValidationStatus
    {
        Healthy,
        Migrated,
        Error,
        SystemTimeChange,
        CbtDriverError,
        ChangesetAlreadyDeleted,
        ServiceRestarted,
        VmIsPoweredOff,
        ChangeSetTooOld,
        CsvRedirection,
        ReplicaVm,
        VmIsOnButChangeSetEmpty
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Ordered from most to least frequent, ending with Never at 4.
    /// </summary>
    [DataContract]
    public enum CdpAppConsistency
    {
        [EnumMember]
        OnceEveryFifteenMinutes = 0,
        [EnumMember]
        OnceAnHour = 1,
        [EnumMember]
        OnceEveryFourHours = 2,
        [EnumMember]
        OnceADay = 3,
        [EnumMember]
        Never = 4,
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Unknown is 0, so a default value matches no real history type.
    /// </summary>
    [DataContract]
    public enum CdpBackupHistoryType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        CdpMilestone = 1,
        [EnumMember]
        CdpInterim = 2,
        [EnumMember]
        Scheduled = 3,
        [EnumMember]
        Manual = 4,
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Scheduled is 0 and is therefore the default. Manual is 4 in CdpBackupHistoryType but 2 here,
    /// so values cannot be cast straight across between the two.
    /// </summary>
    [DataContract]
    public enum CdpBackupTriggerType
    {
        [EnumMember]
        Scheduled = 0,
        [EnumMember]
        Cdp = 1,
        [EnumMember]
        Manual = 2,
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Milestone and Interim carry the same numbers as in ErrorMessageBackupType, with Unknown at 0
    /// in both.
    /// </summary>
    [DataContract]
    public enum CdpBackupType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Milestone = 1,
        [EnumMember]
        Interim = 2,
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// Numbering starts at 1, so default(CdpMaxFrequency) is 0, which matches no named member.
    /// </summary>
    [DataContract]
    public enum CdpMaxFrequency
    {
        [EnumMember]
        EveryFiveMinutes = 1,
        [EnumMember]
        EveryFifteenMinutes = 2,
        [EnumMember]
        EveryThirtyMinutes = 3,
        [EnumMember]
        EveryHour = 4,
        [EnumMember]
        EveryFourHours = 5,
        [EnumMember]
        EveryEightHours = 6,
        [EnumMember]
        EveryTwelveHours = 7,
    }
}

namespace Lannoto.Contracts.Data.Cdp
{
    /// <summary>
    /// DeleteOldBackups is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum GfsArchivalPolicy
    {
        [EnumMember]
        DeleteOldBackups = 0,
        [EnumMember]
        ArchiveOldBackups = 1,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Has EnumMember on its members but no DataContract attribute on the enum itself. Version6 is
    /// 0.
    /// </summary>
    public enum AosVersion
    {
        [EnumMember]
        Version6 = 0,
        [EnumMember]
        Version7 = 1,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// NormalPriority is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum BackupLocationPoolPriorityType
    {
        [EnumMember]
        NormalPriority = 0,
        [EnumMember]
        DayPriority = 1,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// UserAccount is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum CredentialTypes
    {
        [EnumMember]
        UserAccount = 0,
        [EnumMember]
        Network = 1,
        [EnumMember]
        S3Account = 2,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// NoHash is 0, so an unset value means no hash.
    /// </summary>
    [DataContract]
    public enum HashType
    {
        [EnumMember]
        NoHash = 0,
        [EnumMember]
        Sha384Managed = 1,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Unknown is 0, so a default value means the status has not been found yet.
    /// </summary>
    [DataContract]
    public enum HostAccessibilityStatus
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Disconnected = 1,
        [EnumMember]
        Connected = 2,
        [EnumMember]
        InstallRequired = 3,
        [EnumMember]
        UpdateRequired = 4,
        [EnumMember]
        InstallInProgress = 5,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Unknown is 0, so a default value matches none of the lifecycle states.
    /// </summary>
    [DataContract]
    public enum HostEnvironmentStatus
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        New = 1,
        [EnumMember]
        Stale = 2,
        [EnumMember]
        Configured = 3,
        [EnumMember]
        ConfigurationIssue = 4,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// HyperV and VmWare carry the same numbers here as in ClusterType, which adds StandaloneHost
    /// at 3.
    /// </summary>
    [DataContract]
    public enum HostType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        HyperV = 1,
        [EnumMember]
        VmWare = 2,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Unknown is 0, so a default value matches none of the location kinds.
    /// </summary>
    [DataContract]
    public enum LocationType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Local = 1,
        [EnumMember]
        Network = 2,
        [EnumMember]
        Server = 3,
        [EnumMember]
        DriveRotation = 4,
        [EnumMember]
        Cloud = 5,
        [EnumMember]
        DataStore = 6,
        [EnumMember]
        S3 = 7,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Weekly is 0 and so is the default. Daily is 3, so the numbers do not follow schedule length.
    /// </summary>
    [DataContract]
    public enum ScheduleType
    {
        [EnumMember]
        Weekly = 0,
        [EnumMember]
        MonthlyDayOfMonth = 1,
        [EnumMember]
        MonthlyWeekOfMonth = 2,
        [EnumMember]
        Daily = 3,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Has EnumMember on its members but no DataContract attribute on the enum. None is 2 rather
    /// than 0, so the default value is Local.
    /// </summary>
    public enum ServerBackupLocationType
    {
        [EnumMember]
        Local = 0,
        [EnumMember]
        Wan = 1,
        [EnumMember]
        None = 2,
        [EnumMember]
        Aos = 3,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Has a single member at 0, so any default value of this type is StandardVirtualMachine.
    /// </summary>
    [DataContract]
    public enum VirtualMachineType
    {
        [EnumMember]
        StandardVirtualMachine = 0,
    }
}

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// The Recommended and Required pairs each have a NeedsUpgrade member directly after them, at 4
    /// and 6.
    /// </summary>
    [DataContract]
    public enum VssAgentStatus
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        NotRequired = 1,
        [EnumMember]
        Running = 2,
        [EnumMember]
        Recommended = 3,
        [EnumMember]
        RecommendedNeedsUpgrade = 4,
        [EnumMember]
        Required = 5,
        [EnumMember]
        RequiredNeedsUpgrade = 6,
    }
}

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// Unknown is 0, so a result that was never set reads as Unknown rather than Success or Failed.
    /// </summary>
    [DataContract]
    public enum BaseResult
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failed = 2,
        [EnumMember]
        Aborted = 3,
        [EnumMember]
        InProgress = 4,
        [EnumMember]
        Postponed = 5,
    }
}

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// Explicit values 0 to 3, with Pending as the default. There are no serialization attributes.
    /// </summary>
    public enum OperationControllerStatus
    {
        Pending = 0,
        Processing = 1,
        Processed = 2,
        Paused = 3
    }
}

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// Marked both Serializable and DataContract. Members take implicit values 0 to 2, so
    /// NotInitialised is the default.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum RemoteSecondaryBackupState
    {
        [EnumMember]
        NotInitialised,
        [EnumMember]
        InitialiseSuccess,
        [EnumMember]
        InitialiseError,
    }
}

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// Implicit values 0 to 6 in declaration order, so inserting a member renumbers everything
    /// after it. NotAvailable is the default.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum RemoteSecondaryRebuildState
    {
        [EnumMember]
        NotAvailable,
        [EnumMember]
        RebuildCheck,
        [EnumMember]
        NotRequired,
        [EnumMember]
        Rebuild,
        [EnumMember]
        RebuildWait,
        [EnumMember]
        RebuildError,
        [EnumMember]
        Completed,
    }
}

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// None is 0. CrashConsistent here is 3, while in BackupHistoryConsistencyType it is 2.
    /// </summary>
    [DataContract]
    public enum SnapshotResult
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 2,
        [EnumMember]
        CrashConsistent = 3,
        [EnumMember]
        Removed = 4,
    }
}

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    /// <summary>
    /// Period is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum RetentionMaintained
    {
        [EnumMember]
        Period = 0,
        [EnumMember]
        Quota = 1,
    }
}

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    /// <summary>
    /// Has a single member, Delete, at 0, so any default value is Delete.
    /// </summary>
    [DataContract]
    public enum RetentionOperation
    {
        [EnumMember]
        Delete = 0,
    }
}

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Values 3 and 5 are not assigned, so casting either of those integers gives an unnamed value.
    /// </summary>
    [DataContract]
    public enum FullBackupReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        First = 1,
        [EnumMember]
        DeltaRollOver = 2,
        [EnumMember]
        SizeDecrease = 4,
        [EnumMember]
        CompSettingsChange = 6,
        [EnumMember]
        UpgradeForced = 7
    }
}

namespace Lannoto.Contracts.Data.DataTransfer.Dedup
{
    /// <summary>
    /// Backed by ushort, so each value fits in two bytes. QuickLZ is 0 and so is the default.
    /// </summary>
    public enum CompressionAlgorithm : ushort
    {
        QuickLZ = 0, SharpZipLib = 1
    }
}

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    /// <summary>
    /// None is 0, so a default value means no archive type.
    /// </summary>
    [DataContract]
    public enum ArchiveType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        WeeklyMonthlyYearlyLastBackup = 1,
    }
}

namespace Lannoto.Contracts.Data.Hardware
{
    /// <summary>
    /// Values 0 to 6 are explicit and contiguous. There are no serialization attributes.
    /// </summary>
    public enum DriveType
    {
        UNKNOWN = 0,
        NO_ROOT = 1,
        REMOVABLE_DISK = 2,
        LOCAL_DISK = 3,
        NETWORK_DRIVE = 4,
        CD_ROM = 5,
        RAM_DISK = 6,
    }
}

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Unknown is 0. StandaloneHost at 3 extends the HostType numbering.
    /// </summary>
    [DataContract]
    public enum ClusterType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        HyperV = 1,
        [EnumMember]
        VmWare = 2,
        [EnumMember]
        StandaloneHost = 3,
    }
}

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Unknown at 0 and None at 1 are separate members, so a default value is Unknown, not None.
    /// </summary>
    [DataContract]
    public enum FailedHostConnectionReason
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        None = 1,
        [EnumMember]
        NoResponse = 2,
        [EnumMember]
        Error = 3,
        [EnumMember]
        FailedAuthentication = 4,
        [EnumMember]
        IncompatibleVersion = 5,
        [EnumMember]
        FreeEsxiNotSupported = 6,
        [EnumMember]
        BackupAgentDisconnected = 7,
        [EnumMember]
        AlreadyManaged = 8,
    }
}

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Values fall into separate numbered blocks with gaps between them, so integers inside a gap
    /// cast to unnamed values. Unknown1 and Unknown2 are distinct from Unknown at 0.
    /// </summary>
    [DataContract]
    public enum HostOperatingSystemType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Unknown1 = 1,
        [EnumMember]
        Unknown2 = 2,
        [EnumMember]
        WindowsClient = 10,
        [EnumMember]
        UnsupportedWindowsServer = 11,
        [EnumMember]
        WindowsServer2008R2 = 12,
        [EnumMember]
        WindowsServer2012 = 13,
        [EnumMember]
        WindowsServer2012R2 = 14,
        [EnumMember]
        WindowsServer2016 = 15,
        [EnumMember]
        WindowsServerBuild1709 = 16,
        [EnumMember]
        VSphere50 = 50,
        [EnumMember]
        VSphere51 = 51,
        [EnumMember]
        VSphere55 = 55,
        [EnumMember]
        VSphere60 = 60,
        [EnumMember]
        VSphere65 = 65,
        [EnumMember]
        VSphere67 = 67,
    }
}

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Saved is 0, so a default value of this type reads as Saved.
    /// </summary>
    public enum VirtualMachineState
    {
        Saved = 0,
        TurnedOff = 1,
        Running = 2,
        ErrorState = 3,
        Starting = 4
    }
}

namespace Lannoto.Contracts.Data.InstantBoot
{
    /// <summary>
    /// Numbering starts at 1, so default(InstantBootType) is 0, which has no name.
    /// </summary>
    [DataContract]
    public enum InstantBootType
    {
        [EnumMember]
        Type1 = 1,
        [EnumMember]
        Type2 = 2
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Unknown is 0, so an unset value names no action.
    /// </summary>
    [DataContract]
    public enum ActionCode
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        BackedUp = 1,
        [EnumMember]
        Copied = 2,
        [EnumMember]
        Deleted = 3,
        [EnumMember]
        Moved = 4,
        [EnumMember]
        Renamed = 5,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// AlwaysRun is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum JobFollowUpBehavior
    {
        [EnumMember]
        AlwaysRun = 0,
        [EnumMember]
        OnlyRunOnSuccess = 1,
        [EnumMember]
        OnlyRunOnFailure = 2,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Values are explicit, so declaration order does not matter: SimulateBackup is listed second
    /// but is 6.
    /// </summary>
    [DataContract]
    public enum JobOperationType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Backup = 1,
        [EnumMember]
        SimulateBackup = 6,
        [EnumMember]
        SeedToDisk = 2,
        [EnumMember]
        Restore = 3,
        [EnumMember]
        Retention = 4,
        [EnumMember]
        Migrate = 5,
        [EnumMember]
        OffsiteBackup = 7,
        [EnumMember]
        OffsiteRestore = 8,
        [EnumMember]
        Verification = 9,
        [EnumMember]
        DedupRebuild = 10,
        [EnumMember]
        InstantBoot = 11,
        [EnumMember]
        SeedImport = 12,
        [EnumMember]
        DataVerification = 13,
        [EnumMember]
        RdfOptimization = 14,
        [EnumMember]
        DiskRestore = 15,
        [EnumMember]
        RetentionCleanup = 16,
        [EnumMember]
        HostDisconnected = 17,
        [EnumMember]
        ConfigBackup = 18,
        [EnumMember]
        Replication = 19,
        [EnumMember]
        ReplicationImport = 20,
        [EnumMember]
        AOSConfigBackup = 21,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// None is 0, so a default value means no sub-operation.
    /// </summary>
    [DataContract]
    public enum JobSubOperationType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        SandboxRestore = 1,
        [EnumMember]
        ReverseSeed = 2,
        [EnumMember]
        ReplicationAdd = 3,
        [EnumMember]
        ReplicationAttach = 4,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// None is 0, so a default value means not postponed.
    /// </summary>
    [DataContract]
    public enum PostponedReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        CbtBoundary = 1,
        [EnumMember]
        InterimFailed = 2,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Scheduled is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum RetentionType
    {
        [EnumMember]
        Scheduled = 0,
        [EnumMember]
        FreeSpaceWizard = 1,
    }
}

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Unknown is 0, so an unset trigger matches none of the real sources.
    /// </summary>
    [DataContract]
    public enum TriggerType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Manual = 1,
        [EnumMember]
        Msp = 2,
        [EnumMember]
        Schedule = 3,
        [EnumMember]
        Cdp = 4,
    }
}

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// Same numbers as CdpBackupType, with Unknown at 0.
    /// </summary>
    [DataContract]
    public enum ErrorMessageBackupType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Milestone = 1,
        [EnumMember]
        Interim = 2,
    }
}

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// A byte-sized Flags enum. Combine members with | and test them with &amp; or HasFlag, and add
    /// new members as further single bits such as 0x2 and 0x4.
    /// </summary>
    [Flags]
    public enum ErrorMessageExtraDetailType : byte
    {
        None = 0,
        VmHasMigratedFromHost = 0x1,
    }
}

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// Values 1 to 21 form one run and 50 to 52 a separate run, so 22 to 49 are unnamed. Default is
    /// 0.
    /// </summary>
    public enum ErrorMessageOperationType
    {
        Default = 0,
        BackupError = 1,
        RestoreError = 2,
        OffsiteCopyError = 3,
        OffsiteRestoreError = 4,
        RetentionError = 5,
        RollbackError = 6,
        VerificationError = 7,
        RemoteExecutorError = 8,
        WcfCommunicationError = 9,
        DedupRebuildError = 10,
        InstantBootError = 11,
        ReverseSeedError = 12,
        SeedImportError = 13,
        DataVerificationError = 14,
        RdfOptimizationError = 15,
        DiskRestoreError = 16,
        HostDisconnectedError = 17,
        ConfigBackupError = 18,
        ReplicationError = 19,
        ReplicationImportError = 20,
        AOSConfigBackupError = 21,

        ReplicationBootError = 50,
        ReplicationMakeLiveError = 51,
        ReplicationSwitchOffError = 52
    }
}

namespace Lannoto.Contracts.Data.Messages
{
    /// <summary>
    /// Implicit values 0 to 2, from Info to Error, with Info as the default.
    /// </summary>
    public enum ErrorMessageSeverity
    {
        Info,
        Warning,
        Error
    }
}

namespace Lannoto.Contracts.Data.Replication
{
    /// <summary>
    /// A uint-backed Flags enum with a single bit. There is no zero member, so "no flags" is the
    /// unnamed value 0.
    /// </summary>
    [DataContract]
    [Flags]
    public enum ReplicationResponseFlags : uint
    {
        [EnumMember]
        VmAttached = 0x1
    }
}

namespace Lannoto.Contracts.Data.Reset
{
    /// <summary>
    /// Unknown is 3 rather than 0, so an unset value reads as EncryptionSettingChange.
    /// </summary>
    [DataContract]
    public enum ResetBackupReason
    {
        [EnumMember]
        EncryptionSettingChange = 0,
        [EnumMember]
        EncryptionKeyChange = 1,
        [EnumMember]
        MissingBackupFolder = 2,
        [EnumMember]
        Unknown = 3,
        [EnumMember]
        LocalBackupIsEncryptedAndKeyChanged = 4,
        [EnumMember]
        DeduplicationChanged = 5,
        [EnumMember]
        RealmDbMissing = 6,
        [EnumMember]
		TrackingFileMissing = 7,
        [EnumMember]
        VmFileMissing = 8,
        [EnumMember]
        RealmMissingById = 9,
        [EnumMember]
        RealmMissingBySelector = 10,
        [EnumMember]
        SwitchToV7BackupFormat = 11
    }
}

namespace Lannoto.Contracts.Data.Reset
{
    /// <summary>
    /// Single is 0 and so is the default.
    /// </summary>
    [DataContract]
    public enum ResetScope
    {
        [EnumMember]
        Single = 0,
        [EnumMember]
        Multiple = 1,
    }
}

namespace Lannoto.Contracts.Data.Vss
{
    /// <summary>
    /// Local is 0, so a default value means a local location.
    /// </summary>
    [DataContract]
    public enum VssLocationType
    {
        [EnumMember]
        Local = 0,
        [EnumMember]
        Csv = 1,
        [EnumMember]
        MountPoint = 2,
        [EnumMember]
        Smb3 = 3,
        [EnumMember]
        Passthrough = 4,
    }
}
