/*
 * Converts instruction DTOs received by the agent worker into VM job objects, and converts
 * file-level restore data between its DTO and data forms. Most job mappers take a Job the caller
 * already built, set its VM name (and usually customer id), and replace its OperationParameters
 * with a typed parameter object filled from the instruction. The restore-family mappers follow the
 * same order of steps: cast the version format, clear sharing options on a local source location
 * in the instruction itself, then map host and location through HostMapper and
 * BackupLocationMapper and parse the version time. The offsite backup mapper builds new jobs
 * instead, one per secondary repository pool unless an override names a single pool.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using LannotoDto = Lannoto.Contracts.Dto;
using JobOperationParams = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using VMB = Lannoto.Vmb.SharedContracts.Data.Jobs;
using VMBCdp = Lannoto.Vmb.SharedContracts.Data.Cdp;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using VirtualDiskRestoreDestination = Lannoto.Vmb.SharedContracts.Data.Jobs.VirtualDiskRestoreDestination;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Static extension-style helpers; nothing is cached, so each call works only on the arguments
    /// it is given, and several of them mutate the passed Job and instruction in place.
    /// </summary>
    public static class InstructionMapper
    {
        /// <summary>
        /// Extension form for instant-boot briefs; the string is parsed as JSON, so UtcTimeStamp
        /// must be a quoted JSON date string, not a bare date text, or Json.NET throws.
        /// </summary>
        public static DateTime MapBackupInstructionVersionTime(this LannotoDto.InstantBootBrief instruction)
        {
            return JsonConvert.DeserializeObject<DateTime>(instruction.InstructionParameters.UtcTimeStamp);
        }

        /// <summary>
        /// Non-extension overload used by the restore, instant boot and verification mappers to
        /// fill VersionTime; the same JSON-string rule applies, and a null InstructionParameters
        /// throws before parsing.
        /// </summary>
        public static DateTime MapBackupInstructionVersionTime(LannotoDto.InstructionBrief instruction)
        {
            return JsonConvert.DeserializeObject<DateTime>(instruction.InstructionParameters.UtcTimeStamp);
        }

        /// <summary>
        /// Mutates and returns the same Job instance, so the caller's reference reflects the new VM
        /// name and parameters.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapBackupInstruction(
            string virtualMachineName,
            Lannoto.Vmb.SharedContracts.Data.Jobs.Job job,
            string poolId = null)
        {
            job.VmName = virtualMachineName;

            // Only a Backup operation gets backup parameters; every other operation type on this
            // path is treated as an offsite copy.
            if (job.JobType.OperationType == JobOperationType.Backup)
            {
                // A manually triggered CDP backup; any parameters already on the job are
                // discarded.
                job.OperationParameters = new BackupParameters { CdpBackupTriggerType = VMBCdp.CdpBackupTriggerType.Manual };
            }
            else
            {
                // poolId defaults to null, so a caller that omits it gets an offsite copy with no
                // pool chosen; seeding to disk is always off here.
                job.OperationParameters = new OffsiteCopyParameters { OffsiteBackupLocationPoolId = poolId, SeedToDisk = false };
            }

            return job;
        }

        /// <summary>
        /// Returns each job paired with an integer tag taken from the pool's backup priority, so a
        /// caller can order or pick jobs by priority.
        /// </summary>
        public static IEnumerable<Lannoto.Contracts.Data.Jobs.TaggedJob<int>> MapOffsiteBackupInstruction(
          InstructionBrief instruction,
          JobType jobType,
          HostType hostType,
          string hostName,
          string hostLabel,
          VirtualMachine virtualMachine)
        {
            // The null-conditional chain makes a missing parameters block, missing offsite
            // parameters or missing override all fall into the fan-out branch below, the same as
            // an empty pool id.
            if (!string.IsNullOrEmpty(instruction.InstructionParameters?.OffsiteCopyParameters
                    ?.OffsiteLocationOverride?.BackupLocationPoolId))
            {
                // Case-insensitive match of the override pool id against the VM's secondary pools;
                // Single throws if no pool matches or if more than one does, so an override naming
                // an unknown pool fails the whole mapping.
                var backupLocationPool = virtualMachine.SecondaryRepositoryPools.Single(x =>
                instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.BackupLocationPoolId
                    .Equals(x.ID, StringComparison.OrdinalIgnoreCase));

                // Exactly one job, aimed at the overriding pool; a null BackupPriority becomes tag
                // 0 through GetValueOrDefault.
                return new[]
                {
                    new Lannoto.Contracts.Data.Jobs.TaggedJob<int>(
                        new Job
                        {
                            ID = Guid.NewGuid().ToString(),
                            HostId = virtualMachine.HostId,
                            HostName = hostName,
                            HostLabel = hostLabel,
                            ClusterId = instruction.ClusterId,
                            VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                            VirtualMachineDbId = instruction.VirtualMachineDbId,
                            VmName = virtualMachine.VirtualMachineName,
                            JobType = jobType,
                            HostType = hostType,
                            TriggerType = TriggerType.Manual,
                            ScheduledTime = null,
                            OperationTime = DateTime.Now,
                            OperationParameters = new OffsiteCopyParameters { OffsiteBackupLocationPoolId = backupLocationPool.ID, SeedToDisk = false }
                        },
                        backupLocationPool.BackupPriority.GetValueOrDefault()
                    )
                };
            }
            else
            {
                // One job per secondary pool, each with its own new GUID; with no secondary pools
                // the result is empty. Select is lazy, so the GUIDs and OperationTime values are
                // produced when the caller enumerates, and enumerating twice yields different
                // jobs.
                return virtualMachine.SecondaryRepositoryPools.Select(backupLocationPool => new Lannoto.Contracts.Data.Jobs.TaggedJob<int>(
                    new Job
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostId = virtualMachine.HostId,
                        HostName = hostName,
                        HostLabel = hostLabel,
                        ClusterId = instruction.ClusterId,
                        VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                        VirtualMachineDbId = instruction.VirtualMachineDbId,
                        VmName = virtualMachine.VirtualMachineName,
                        JobType = jobType,
                        HostType = hostType,
                        TriggerType = TriggerType.Manual,
                        ScheduledTime = null,
                        OperationTime = DateTime.Now,
                        OperationParameters = new OffsiteCopyParameters { OffsiteBackupLocationPoolId = backupLocationPool.ID, SeedToDisk = false }
                    },
                    backupLocationPool.BackupPriority.GetValueOrDefault()
                ));

            }
        }

        /// <summary>
        /// Unlike MapBackupInstruction, this carries the instruction's SeedToDisk flag and location
        /// override instead of a pool id, so offsite parameters must be present or the access
        /// throws.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapSeedToDiskInstruction(
            InstructionBrief instruction,
            string virtualMachineName, Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            job.VmName = virtualMachineName;

            // A fresh parameter object replaces whatever the job held; OffsiteBackupLocationPoolId
            // is left unset here.
            job.OperationParameters = new OffsiteCopyParameters
            {
                SeedToDisk = instruction.InstructionParameters.OffsiteCopyParameters.SeedToDisk,
                OffsiteLocationOverride = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride),
            };

            return job;
        }

        /// <summary>
        /// Builds disk-level restore parameters; when MountDrives is set, disks are only mounted by
        /// id and no target host is mapped.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapDiskRestoreInstruction(
            InstructionBrief instruction,
            string virtualMachineName, Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            // A plain enum cast does not check that the value is defined, so an unknown format
            // number passes through unchanged.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;
            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            // The instruction object is changed in place, and this must happen before
            // MapBackupLocation runs below so the mapped source location carries no sharing
            // options.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == LocationType.Local)
            {
                // cdp v2 vcenter offsite copy
                // We problem seemed to be related that it was a local location with sharing options a value was present, 
                // The location type is local but the sharing options actually tries to use the ProxyConfig
                // that sharing option does not exist on the local device, there was an app exception on the restore device
                // saying that proxy config with given id is not available. 
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            // RestoreToHost is null when MountDrives is true, which the host-type check further
            // down depends on avoiding; Overwrite is always false, and a Verification
            // sub-operation turns on both the sandbox and the checksum checks.
            job.OperationParameters =
                new DiskRestoreParameters
                {
                    RestoreToHost = instruction.InstructionParameters.MountDrives ? null : HostMapper.MapHost(instruction.InstructionParameters.RestoreToHost),
                    RestoreFromLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    OldRestoreVmName = virtualMachineName,
                    VersionTime = MapBackupInstructionVersionTime(instruction),
                    BackupVersionFormat = backupVersionFormat,
                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ? instruction.InstructionParameters.DatastoreName : null,
                    SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    RestoreWithChecksumVerifications = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    MountDrive = instruction.InstructionParameters.MountDrives,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
                };

            // When no per-disk parameters are sent, DiskList stays unset and the job goes out with
            // only the whole-restore settings.
            if (instruction.InstructionParameters.VirtualDiskRestoreParameters != null)
            {
                // Keyed by disk file name; Add throws on a repeated FileName, so each disk entry
                // in the instruction must have a distinct name.
                var diskList = new Dictionary<string, VirtualDiskRestoreDestination>();

                // SelectedDestinationPath is null and Location is null. 

                // inherit an empty destination folder
                if (instruction.InstructionParameters.MountDrives)
                {
                    // Mount mode keeps only the mounted disk id and platform file name, leaving
                    // destination path and location empty, and returns early so the host-type
                    // logic never runs against the null RestoreToHost.
                    foreach (var virtualDiskRestoreParameter in instruction.InstructionParameters.VirtualDiskRestoreParameters)
                    {
                        diskList.Add(virtualDiskRestoreParameter.FileName, new VirtualDiskRestoreDestination()
                        {
                            MountedDiskId = virtualDiskRestoreParameter.MountedDiskId,
                            PlatformFilename = virtualDiskRestoreParameter.PlatformFilename
                        });
                    }
                    ((DiskRestoreParameters)job.OperationParameters).DiskList = diskList;
                    return job;
                }

                // Reached only when MountDrives is false, so RestoreToHost holds the HostMapper
                // result; ESXI and VMwareESXiHyperVAgent hosts take per-disk paths and locations,
                // any other host type takes per-disk datastore names.
                var restoreToOriginalLocation =
                    ((RestoreParameters)(DiskRestoreParameters)job.OperationParameters).RestoreToHost.HostType ==
                        HostType.ESXI ||
                    ((RestoreParameters)(DiskRestoreParameters)job.OperationParameters).RestoreToHost.HostType ==
                        HostType.VMwareESXiHyperVAgent;

                // inherit the user selected destination or the datastore name.
                foreach (var virtualDiskRestoreParameter in instruction.InstructionParameters.VirtualDiskRestoreParameters)
                {
                    // The flag is computed once before the loop, so every disk in one instruction
                    // follows the same branch.
                    if (restoreToOriginalLocation)
                    {
                        // A non-local destination is mapped to a backup location; a Local one gets
                        // a null Location and relies on SelectedDestinationPath alone. Destination
                        // must be non-null for the type check.
                        diskList.Add(virtualDiskRestoreParameter.FileName, new VirtualDiskRestoreDestination()
                        {
                            Location = virtualDiskRestoreParameter.Destination.LocationType != LocationType.Local
                                ? BackupLocationMapper.MapBackupLocation(virtualDiskRestoreParameter.Destination)
                                : null,
                            SelectedDestinationPath = virtualDiskRestoreParameter.SelectedDestinationPath,
                        });
                    }
                    else
                    {
                        // Only the datastore name is carried; Location is set to null explicitly,
                        // so nothing from the disk's Destination reaches the job.
                        diskList.Add(virtualDiskRestoreParameter.FileName, new VirtualDiskRestoreDestination()
                        {
                            DatastoreName = virtualDiskRestoreParameter.DatastoreName,
                            Location = null
                        });
                    }
                }
                ((DiskRestoreParameters)job.OperationParameters).DiskList = diskList;
            }

            return job;
        }

        /// <summary>
        /// Full VM restore; unlike the disk restore this always maps a target host and sets new VM
        /// name, NIC disabling and restore paths.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapRestoreInstruction(InstructionBrief instruction,
            string virtualMachineName, Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            // Same unchecked enum cast as in the disk restore.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;
            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            // Same in-place clearing as the disk restore, done before the source location is
            // mapped.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == LocationType.Local)
            {
                // cdp v2 vcenter offsite copy
                // We problem seemed to be related that it was a local location with sharing options a value was present, 
                // The location type is local but the sharing options actually tries to use the ProxyConfig
                // that sharing option does not exist on the local device, there was an app exception on the restore device
                // saying that proxy config with given id is not available. 
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            // Empty or null VHD and main restore paths both fall back to a fixed folder on drive
            // C; a Verification sub-operation turns on sandbox and checksum checks together.
            job.OperationParameters =
                new RestoreParameters
                {
                    RestoreToHost = HostMapper.MapHost(instruction.InstructionParameters.RestoreToHost),
                    RestoreFromLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                    OldRestoreVmName = virtualMachineName,
                    VersionTime = MapBackupInstructionVersionTime(instruction),
                    BackupVersionFormat = backupVersionFormat,
                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ? instruction.InstructionParameters.DatastoreName : null,
                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.VhdRestorePath,
                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.MainRestorePath,
                    SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    RestoreWithChecksumVerifications = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
                };

            return job;
        }

        /// <summary>
        /// Field for field the same mapping as MapRestoreInstruction; only the parameter type
        /// differs, letting the job's receiver treat it as an offsite restore.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapOffsiteRestoreInstruction(InstructionBrief instruction,
            string virtualMachineName, Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            // Unchecked enum cast, as in the other restore mappers.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;
            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            // Cleared on the instruction before the location is mapped, as in the other restore
            // mappers.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == LocationType.Local)
            {
                // cdp v2 vcenter offsite copy
                // We problem seemed to be related that it was a local location with sharing options a value was present, 
                // The location type is local but the sharing options actually tries to use the ProxyConfig
                // that sharing option does not exist on the local device, there was an app exception on the restore device
                // saying that proxy config with given id is not available. 
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            job.OperationParameters =
                new OffsiteRestoreParameters
                {
                    RestoreToHost = HostMapper.MapHost(instruction.InstructionParameters.RestoreToHost),
                    RestoreFromLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                    OldRestoreVmName = virtualMachineName,
                    VersionTime = MapBackupInstructionVersionTime(instruction),
                    BackupVersionFormat = backupVersionFormat,
                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ? instruction.InstructionParameters.DatastoreName : null,
                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.VhdRestorePath,
                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.MainRestorePath,
                    SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    RestoreWithChecksumVerifications = job.JobType.SubOperationType == JobSubOperationType.Verification,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
                };
            return job;
        }

        /// <summary>
        /// Instant boot carries the boot mode, session id and the VM's system id as the old VM
        /// guid, on top of the usual restore fields.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapInstantBootInstruction(InstructionBrief instruction,
            string virtualMachineName, Job job)
        {
            // Unchecked enum cast, as in the restore mappers.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;
            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            // Sharing options are cleared before mapping, as in the restore mappers.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == LocationType.Local)
            {
                // cdp v2 vcenter offsite copy
                // We problem seemed to be related that it was a local location with sharing options a value was present, 
                // The location type is local but the sharing options actually tries to use the ProxyConfig
                // that sharing option does not exist on the local device, there was an app exception on the restore device
                // saying that proxy config with given id is not available. 
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            // Sandbox and checksum verification are forced off regardless of the job's
            // sub-operation type; restore paths fall back to the fixed folder the same way as in
            // the restore mappers.
            job.OperationParameters =
                new InstantBootParameters
                {
                    InstantBootType = instruction.InstructionParameters.BootMode,
                    InstantBootSessionId = instruction.InstructionParameters.InstantBootSessionId,
                    OldVmSystemGuid = instruction.VirtualMachineSystemId,
                    RestoreToHost = HostMapper.MapHost(instruction.InstructionParameters.RestoreToHost),
                    RestoreFromLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                    OldRestoreVmName = virtualMachineName,
                    VersionTime = MapBackupInstructionVersionTime(instruction),
                    BackupVersionFormat = backupVersionFormat,
                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ? instruction.InstructionParameters.DatastoreName : null,
                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.VhdRestorePath,
                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ?
                        "C:\\VellarelRestored" :
                        instruction.InstructionParameters.MainRestorePath,
                    SandboxRestore = false,
                    RestoreWithChecksumVerifications = false,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
                };

            return job;
        }

        /// <summary>
        /// Unlike the restore mappers, the customer id goes into the verification parameters rather
        /// than onto the job itself.
        /// </summary>
        public static Lannoto.Vmb.SharedContracts.Data.Jobs.Job MapVerificationInstruction(InstructionBrief instruction,
            string virtualMachineName, Job job)
        {
            // Unchecked enum cast, as in the restore mappers.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;
            job.VmName = virtualMachineName;

            // Cleared on the instruction before the source location is mapped into
            // VerificationLocation.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == LocationType.Local)
            {
                // cdp v2 vcenter offsite copy
                // We problem seemed to be related that it was a local location with sharing options a value was present, 
                // The location type is local but the sharing options actually tries to use the ProxyConfig
                // that sharing option does not exist on the local device, there was an app exception on the restore device
                // saying that proxy config with given id is not available. 
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            // The restore source location becomes the place to verify; verification always runs
            // sandboxed and never deep.
            job.OperationParameters =
                new VerificationParameters
                {
                    VerificationLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    VersionTime = MapBackupInstructionVersionTime(instruction),
                    DeepVerification = false,
                    Sandbox = true,
                    BackupVersionFormat = backupVersionFormat,
                    CustomerId = instruction.InstructionParameters.CustomerId,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
                };

            return job;
        }
    }
    /// <summary>
    /// Static converters for item-level restore: results and disk info go to DTOs, and list, open
    /// and extract requests come in from DTOs. The overloads are told apart only by argument type.
    /// </summary>
    public class ItemLevelRestoreMapper
    {
        /// <summary>
        /// Copies the disk id and path; a null argument throws.
        /// </summary>
        public static Lannoto.Contracts.Dto.VirtualDiskInfoBrief Map(Lannoto.Contracts.Data.FileLevelRestore.VirtualDiskInfo itemLevelRestoreRemoteConsoleVirtualDiskInfo)
        {
            return new Lannoto.Contracts.Dto.VirtualDiskInfoBrief()
            {
                VirtualDiskId = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskid,
                VirtualDiskPath = itemLevelRestoreRemoteConsoleVirtualDiskInfo.VirtualDiskPath,
            };
        }

        /// <summary>
        /// The error message is turned into an error notification tagged with the product name; the
        /// progress fields are copied unchanged.
        /// </summary>
        public static Lannoto.Contracts.Dto.ItemLevelRestoreResultBrief Map(Lannoto.Contracts.Data.FileLevelRestore.FileLevelRestoreResult itemLevelRestoreResult)
        {
            return new Lannoto.Contracts.Dto.ItemLevelRestoreResultBrief()
            {
                Completed = itemLevelRestoreResult.Completed,
                CurrentProgress = itemLevelRestoreResult.CurrentProgress,
                EndOfResult = itemLevelRestoreResult.EndOfResult,
                ErrorNotification = Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper.Map(itemLevelRestoreResult.ErrorMessage, Helpers.Utilities.ProductName),
                MaxProgress = itemLevelRestoreResult.MaxProgress,
                Result = itemLevelRestoreResult.Result
            };
        }


        /// <summary>
        /// HostType is cast by numeric value, so each DTO member maps to whichever config HostType
        /// has the same number.
        /// </summary>
        public static Lannoto.Contracts.Data.FileLevelRestore.ListVirtualDisk Map(Lannoto.Contracts.Dto.ListVirtualDiskBrief virtualDiskBrief)
        {
            return new Lannoto.Contracts.Data.FileLevelRestore.ListVirtualDisk()
            {
                VirtualDiskPath = virtualDiskBrief.VirtualDiskPath,
                Encrypted = virtualDiskBrief.Encrypted,
                HostType = (Lannoto.Vmb.SharedContracts.Data.Config.HostType)virtualDiskBrief.HostType,
                Timestamp = virtualDiskBrief.Timestamp,
                Password = virtualDiskBrief.Password
            };
        }


        /// <summary>
        /// Same numeric HostType cast as the list request, plus the directory to open.
        /// </summary>
        public static Lannoto.Contracts.Data.FileLevelRestore.OpenVirtualDisk Map(Lannoto.Contracts.Dto.OpenVirtualDiskBrief openVirtualDiskBrief)
        {
            return new Lannoto.Contracts.Data.FileLevelRestore.OpenVirtualDisk()
            {
                VirtualDiskPath = openVirtualDiskBrief.VirtualDiskPath,
                Encrypted = openVirtualDiskBrief.Encrypted,
                HostType = (Lannoto.Vmb.SharedContracts.Data.Config.HostType)openVirtualDiskBrief.HostType,
                Timestamp = openVirtualDiskBrief.Timestamp,
                Password = openVirtualDiskBrief.Password,
                Directory = openVirtualDiskBrief.Directory
            };
        }

        /// <summary>
        /// Builds an ordered path-to-include map from the brief's rule list.
        /// </summary>
        public static Lannoto.Contracts.Data.FileLevelRestore.ExtractRuleset Map(Lannoto.Contracts.Dto.ExtractRulesetBrief extractRulesetBrief)
        {
            // SortedList keeps rules ordered by path using the default string comparer, whatever
            // order the brief sent them in.
            var sortedDictionaryThing = new SortedList<string, bool>();

            // A null Ruleset throws here; an empty one yields an empty rule map.
            foreach (var kvp in extractRulesetBrief.Ruleset)
            {
                // Add throws on a repeated Path, so a brief listing the same path twice, even with
                // the same Include flag, fails the mapping.
                sortedDictionaryThing.Add(kvp.Path, kvp.Include);
            }

            // Credentials and the destination are passed through as given.
            return new Lannoto.Contracts.Data.FileLevelRestore.ExtractRuleset()
            {
                Destination = extractRulesetBrief.Destination,
                Ruleset = sortedDictionaryThing,
                VirtualDiskId = extractRulesetBrief.VirtualDiskId,
                Domain = extractRulesetBrief.Domain,
                Username = extractRulesetBrief.Username,
                Password = extractRulesetBrief.Password
            };

        }
    }

}
