/*
 * Turns instructions sent from the user interface into Job objects for the job system. Most
 * methods take an existing Job, set VmName (and often CustomerId), and replace its
 * OperationParameters with a type-specific parameter object built from
 * instruction.InstructionParameters. Host and location conversion are delegated to HostMapper and
 * BackupLocationMapper. The restore-type and verification methods all parse the backup version
 * time through MapBackupInstructionVersionTime and clear SharingOptions on a local restore-from
 * location before mapping it. Offsite backup is the exception: it creates new jobs, one per
 * secondary repository pool or one for an override pool, each tagged with that pool's priority.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using VirtualDiskRestoreDestination = Lannoto.Vmb.SharedContracts.Data.Jobs.VirtualDiskRestoreDestination;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class InstructionMapper
    {
        /// <summary>
        /// The version time is stored as JSON text in UtcTimeStamp and parsed with Json.NET, so the
        /// value must be a JSON string literal (quoted) rather than bare date text. Every
        /// restore-type and verification mapper calls this for VersionTime.
        /// </summary>
        public static DateTime MapBackupInstructionVersionTime(InstructionBrief instruction)
        {
            return JsonConvert.DeserializeObject<DateTime>(instruction.InstructionParameters.UtcTimeStamp);
        }

        /// <summary>
        /// Fills the given job in place and returns the same instance. Any OperationParameters
        /// already on it are replaced by backup parameters that mark the CDP trigger as initiated
        /// from the service.
        /// </summary>
        public static Job MapBackupInstruction(string virtualMachineName, Job job)
        {
            job.VmName = virtualMachineName;
            job.OperationParameters = new BackupParameters
            {
                CdpBackupTriggerType = Vmb.SharedContracts.Data.Cdp.CdpBackupTriggerType.InitiatedFromTheService
            };
            return job;
        }

        /// <summary>
        /// Creates new jobs instead of filling one. With an override pool id, one job targets that
        /// pool; otherwise there is one job per secondary repository pool of the VM. Each job gets
        /// a fresh GUID id, the local current time and a user trigger, and is tagged with the
        /// pool's BackupPriority, or 0 when that is null.
        /// </summary>
        public static IEnumerable<TaggedJob<int>> MapOffsiteBackupInstruction(InstructionBrief instruction, JobType jobType, HostType hostType, string hostName, string hostLabel, VirtualMachine virtualMachine)
        {
            // Because of the null-conditional chain, a missing parameters object, offsite
            // parameters, override or pool id all fall through to the all-pools path.
            if (!string.IsNullOrEmpty(instruction.InstructionParameters?.OffsiteCopyParameters?.OffsiteLocationOverride?.BackupLocationPoolId))
            {
                // Single with a case-insensitive id match throws if the override id matches no
                // pool or more than one. The override must therefore name exactly one secondary
                // pool of this VM.
                var backupLocationPool = virtualMachine.SecondaryRepositoryPools.Single(x => instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.BackupLocationPoolId.Equals(x.ID, StringComparison.OrdinalIgnoreCase));

                return new TaggedJob<int>[]
                {
                    new TaggedJob<int>(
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
                            TriggerType = TriggerType.UserTriggered,
                            ScheduledTime = null,
                            OperationTime = DateTime.Now,
                            OperationParameters = new OffsiteCopyParameters
                            {
                                OffsiteBackupLocationPoolId = backupLocationPool.ID,
                                SeedToDisk = false
                            }
                        },
                        backupLocationPool.BackupPriority ?? default)
                };
            }

            // Select is deferred, so the jobs, their GUIDs and OperationTime are created only when
            // the caller enumerates, and each further enumeration creates a new set. A VM with no
            // secondary pools yields an empty sequence. HostId comes from the virtual machine,
            // while the cluster and VM ids come from the instruction.
            return virtualMachine.SecondaryRepositoryPools.Select(x => new TaggedJob<int>(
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
                        TriggerType = TriggerType.UserTriggered,
                        ScheduledTime = null,
                        OperationTime = DateTime.Now,
                        OperationParameters = new OffsiteCopyParameters
                        {
                            OffsiteBackupLocationPoolId = x.ID,
                            SeedToDisk = false
                        }
                    },
                    x.BackupPriority ?? default));
        }

        /// <summary>
        /// Fills the given job in place. SeedToDisk is copied as given, and the offsite override
        /// location is converted through BackupLocationMapper.
        /// </summary>
        public static Job MapSeedToDiskInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            job.VmName = virtualMachineName;
            job.OperationParameters = new Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters
            {
                SeedToDisk = instruction.InstructionParameters.OffsiteCopyParameters.SeedToDisk,
                OffsiteLocationOverride = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride)
            };
            return job;
        }

        /// <summary>
        /// Disk-level restore. Sets VmName and CustomerId on the job, replaces its
        /// OperationParameters with DiskRestoreParameters, and adds a per-disk destination map when
        /// disk parameters are supplied. The job's JobType must already be set, because its
        /// sub-operation decides the sandbox and checksum flags.
        /// </summary>
        public static Job MapDiskRestoreInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            // BackupVersionFormat arrives as an int and is cast straight to the enum, so an int
            // with no matching member is kept as that raw value.
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;

            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            // For a local source, SharingOptions is cleared on the instruction object itself
            // before mapping. The mapped location therefore carries none, and the caller's
            // instruction is changed as well.
            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
            {
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            // RestoreToHost is null whenever MountDrives is set, and an empty DatastoreName
            // becomes null. Sandbox and checksum verification are both on only when the job's
            // sub-operation is Verification. Overwrite is always false.
            job.OperationParameters = new DiskRestoreParameters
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

            // Without disk parameters, DiskList is not assigned by this method.
            if (instruction.InstructionParameters.VirtualDiskRestoreParameters != null)
            {
                // Keyed by disk FileName. Dictionary.Add throws on a repeated FileName, so each
                // disk may appear only once.
                var diskList = new Dictionary<string, VirtualDiskRestoreDestination>();

                // Mounted disks only carry the mounted disk id and the platform file name.
                if (instruction.InstructionParameters.MountDrives)
                {
                    foreach (var item in instruction.InstructionParameters.VirtualDiskRestoreParameters)
                    {
                        diskList.Add(item.FileName,
                           new VirtualDiskRestoreDestination
                           {
                               MountedDiskId = item.MountedDiskId,
                               PlatformFilename = item.PlatformFilename,
                           });
                    }
                }
                else
                {
                    // The host type is read once for all disks from the parameters just built, so
                    // this must run after OperationParameters is assigned above.
                    var hostIsLocal = ((DiskRestoreParameters)job.OperationParameters).RestoreToHost.HostType == Vmb.SharedContracts.Data.Config.HostType.Local;

                    foreach (var item in instruction.InstructionParameters.VirtualDiskRestoreParameters)
                    {
                        // For a local host, a disk gets a mapped Location only when its
                        // destination is not local; a local destination leaves Location null. The
                        // selected destination path is copied either way.
                        if (hostIsLocal)
                        {
                            diskList.Add(item.FileName,
                                new VirtualDiskRestoreDestination
                                {
                                    Location = item.Destination.LocationType != (int)LocationType.Local ? BackupLocationMapper.MapBackupLocation(item.Destination) : null,
                                    SelectedDestinationPath = item.SelectedDestinationPath
                                });
                        }
                        else
                        {
                            // For any other host type, the disk goes to a named datastore and
                            // Location is null.
                            diskList.Add(item.FileName,
                                new VirtualDiskRestoreDestination
                                {
                                    DatastoreName = item.DatastoreName,
                                    Location = null
                                });
                        }
                    }
                }

                ((DiskRestoreParameters)job.OperationParameters).DiskList = diskList;
            }

            return job;
        }

        /// <summary>
        /// Full VM restore into the given job, following the same steps as the disk restore. The
        /// restored VM takes RestoreVmName, while OldRestoreVmName keeps the passed name. Empty VHD
        /// and main restore paths fall back to the fixed default folder written here. Overwrite is
        /// always false.
        /// </summary>
        public static Job MapRestoreInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;

            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
            {
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            job.OperationParameters = new RestoreParameters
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
                VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.VhdRestorePath,
                MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.MainRestorePath,
                SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.Verification,
                RestoreWithChecksumVerifications = job.JobType.SubOperationType == JobSubOperationType.Verification,
                SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
            };

            return job;
        }

        /// <summary>
        /// Same field mapping as MapRestoreInstruction, but it produces OffsiteRestoreParameters.
        /// Offsite restores therefore get the same default paths, sandbox and checksum rules.
        /// </summary>
        public static Job MapOffsiteRestoreInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;

            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
            {
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            job.OperationParameters = new OffsiteRestoreParameters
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
                VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.VhdRestorePath,
                MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.MainRestorePath,
                SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.Verification,
                RestoreWithChecksumVerifications = job.JobType.SubOperationType == JobSubOperationType.Verification,
                SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
            };

            return job;
        }

        /// <summary>
        /// Instant boot reuses the restore mapping and adds boot-specific fields. BootMode is cast
        /// to InstantBootType, IsPrimary and the session id are copied, and the instruction's VM
        /// system id becomes OldVmSystemGuid. Unlike the other restores, sandbox and checksum
        /// verification are always off, whatever the sub-operation.
        /// </summary>
        public static Job MapInstantBootInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;

            job.VmName = virtualMachineName;
            job.CustomerId = instruction.InstructionParameters.CustomerId;

            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
            {
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            job.OperationParameters = new InstantBootParameters
            {
                InstantBootType = (Vmb.SharedContracts.Data.InstantBoot.InstantBootType)instruction.InstructionParameters.BootMode,
                IsPrimary = instruction.InstructionParameters.IsPrimary,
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
                VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.VhdRestorePath,
                MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.MainRestorePath,
                SandboxRestore = false,
                RestoreWithChecksumVerifications = false,
                SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo
            };

            return job;
        }

        /// <summary>
        /// Verification reads the backup at its source: the restore-from location becomes
        /// VerificationLocation, Sandbox is always true and DeepVerification is always false.
        /// CustomerId goes only into the parameters, so unlike the restore mappers, job.CustomerId
        /// is left unchanged.
        /// </summary>
        public static Job MapVerificationInstruction(InstructionBrief instruction, string virtualMachineName, Job job)
        {
            var backupVersionFormat = (BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat;

            job.VmName = virtualMachineName;

            if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
            {
                instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
            }

            job.OperationParameters = new VerificationParameters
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
}
