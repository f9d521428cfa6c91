/*
 * Turns one virtual machine's backup history into a VirtualMachineRestoreDetails record.
 * ObtainRestoreDetails validates the entity, fills in the realm and entity fields, and lets
 * PopulateEntityRestoreDetails build a history manager through the injected factory, using the
 * caller's store query operation and scratch folder. Successful history entries set the VM
 * identity and status. Each qualifying entry becomes a dated version that lists its disks, with a
 * reason attached to any disk that cannot be restored. Exceptions raised while populating are
 * turned into a status instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
using VirtualMachineRestoreDetails = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails;

namespace Lannoto.Providers.BackupData.Managers
{
    /// <summary>
    /// Builds restore details for one VM from its backup history. Only unmaintained entries of
    /// the latest format (Version9, which the store's backups write) become versions.
    /// </summary>
    internal class VirtualMachineRestoreDetailsProvider : IRestoreDetailsProvider
    {
        /// <summary>
        /// Called once per population with the query operation, the entity, the scratch folder and
        /// the fixed store file name BackupData.altdb.
        /// </summary>
        private readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> backupHistoryManagerFactory;

        public VirtualMachineRestoreDetailsProvider(Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> backupHistoryManagerFactory)
        {
            this.backupHistoryManagerFactory = backupHistoryManagerFactory;
        }

        /// <summary>
        /// Fills restoreDetails in place. The backup data is prepared before it is queried,
        /// identity fields come from the last entry, and the info-file fallback runs only if no
        /// entry supplied a name.
        /// </summary>
        private void PopulateEntityRestoreDetails(VirtualMachineRestoreDetails restoreDetails, IStoreQueryOperation storeQueryOperation, string tempFolder, CancellationToken cancellation)
        {
            var backupManager = this.backupHistoryManagerFactory.Invoke(storeQueryOperation, restoreDetails.Entity, tempFolder, "BackupData.altdb", cancellation);

            // Must run before GetLatestHistoryEntries below reads the backup data through the same
            // manager.
            backupManager.GetOrCreateBackupData(cancellation, false, false);

            Tracer.Info("Database exists", this, "PopulateEntityRestoreDetails");

            // Int32.MaxValue fetches every successful entry, sorted oldest first by operation
            // timestamp.
            var versions = backupManager
                .GetLatestHistoryEntries(
                    topEntries: Int32.MaxValue,
                    backupResult: BaseResult.Success,
                    includeBackupFiles: true,
                    historyTypes: null,
                    sorting: Sorting.Ascending)
                .ToArray();

            Tracer.Info($"Version Count : {versions.Length}", this, "PopulateEntityRestoreDetails");

            // Any successful entry marks the VM Ready even if none of them passes the version
            // filter below, so Versions can be empty while the status is Ready.
            if (versions.Any())
            {
                // VM, host and cluster identity comes from the latest entry, the last one.
                restoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.Ready;
                restoreDetails.EcHash = versions.Last().ECHash;

                restoreDetails.VirtualMachineName = versions.Last().VirtualMachineName;
                restoreDetails.VirtualMachineSystemId = versions.Last().VirtualMachineID;
                restoreDetails.ClusterId = versions.Last().ClusterID;
                restoreDetails.ClusterName = versions.Last().ClusterName;
                restoreDetails.HostId = versions.Last().HostID;
                restoreDetails.HostName = versions.Last().HostName;
                restoreDetails.HostType = versions.Last().HostType;
                restoreDetails.VirtualMachineHardwareVersion = versions.Last().VirtualMachineHardwareVersion;

                foreach (var v in versions)
                {
                    // Entries arrive oldest first, so when two share a VersionTimestamp only the
                    // earlier qualifying one is kept. For example, entries at operation times
                    // 10:00 and 10:05 with the same version timestamp yield one version, built
                    // from the 10:00 entry.
                    if (!v.Maintained && v.BackupVersionFormat == BackupVersionFormat.Version9 && !restoreDetails.Versions.Contains(v.VersionTimestamp))
                    {
                        Tracer.Info("  Version " + v.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, "PopulateEntityRestoreDetails");

                        restoreDetails.Versions.Add(v.VersionTimestamp);

                        var versionDetails = new VersionDetails
                        {
                            Version = v.VersionTimestamp,
                            VersionFormat = v.BackupVersionFormat,
                            TimezoneOffset = v.TimezoneOffset,
                            TimezoneId = v.TimezoneId,
                            ConsistencyType = v.ConsistencyType,
                            CdpBackupHistoryType = v.CdpBackupHistoryType,
                            OperationTimestamp = v.OperationTimestamp
                        };

                        var minUnsupportedVersion = new Version("7.5.6.0");
                        var itemVersion = new Version(v.ProductVersion);

                        foreach (var file in v.Files)
                        {
                            // Maintained or excluded files are left out of the version entirely
                            // rather than flagged.
                            if (!file.Maintained && !file.Excluded)
                            {
                                // PlatformFilename and ParentFilename keep only the last path
                                // segment, and each is null when its source path is empty.
                                var rd = new VersionRestoreDiskDetails
                                {
                                    BackupFilename = file.BackupFileName,
                                    SourceFilepath = file.SourceFilePath,
                                    PlatformFilepath = file.PlatformFilePath,
                                    PlatformFilename = !string.IsNullOrEmpty(file.PlatformFilePath) ? Path.GetFileName(file.PlatformFilePath) : null,
                                    ParentFilename = !string.IsNullOrEmpty(file.ParentPath) ? Path.GetFileName(file.ParentPath) : null,
                                };

                                if (itemVersion.CompareTo(minUnsupportedVersion) < 0)
                                {
                                    rd.NotSupportedReason = RestoreDiskNotSupportedReason.IncompatibleProductVersion;
                                }
                                else
                                {
                                    // Because && binds tighter than ||, an empty platform path is
                                    // always marked FileNotRestoreable. A non-disk extension is
                                    // marked only when the host is not Nutanix.
                                    if (string.IsNullOrEmpty(file.PlatformFilePath)
                                        || !(file.PlatformFilePath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase)
                                            || file.PlatformFilePath.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)
                                            || file.PlatformFilePath.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                                        && v.HostType != HostType.Nutanix
                                        )
                                    {
                                        rd.NotSupportedReason = RestoreDiskNotSupportedReason.FileNotRestoreable;
                                    }

                                    // On these three host systems, the disk chain flags come from
                                    // the entry's file list, compared without regard to case. A
                                    // disk is a parent when any file names its platform path as
                                    // ParentPath, and it is a root when its own ParentPath is the
                                    // literal "Parent". Example: a disk with ParentPath "Parent"
                                    // that another file points to through ParentPath gets both
                                    // IsParent and IsRoot set to true.
                                    if (v.HostOperatingSystem == HostOperatingSystemType.WindowsServer2008R2 ||
                                        v.HostOperatingSystem == HostOperatingSystemType.WindowsServer2012 ||
                                        v.HostOperatingSystem == HostOperatingSystemType.WindowsServer2012R2)
                                    {
                                        rd.IsParent = v.Files.Any(f =>
                                            !string.IsNullOrEmpty(f.PlatformFilePath)
                                            && !string.IsNullOrEmpty(file.PlatformFilePath)
                                            && !string.IsNullOrEmpty(f.ParentPath)
                                            && f.ParentPath.Equals(file.PlatformFilePath, StringComparison.OrdinalIgnoreCase));

                                        rd.IsRoot = !string.IsNullOrEmpty(file.ParentPath)
                                            && file.ParentPath.Equals("Parent", StringComparison.OrdinalIgnoreCase);
                                    }
                                    else
                                    {
                                        // Every other host system treats each disk as a standalone
                                        // root.
                                        rd.IsParent = false;
                                        rd.IsRoot = true;
                                    }
                                }

                                versionDetails.VersionRestoreDiskDetails.Add(rd);
                            }
                        }

                        // The version is added even if all its files were skipped, so its
                        // VersionRestoreDiskDetails can be empty.
                        restoreDetails.VersionDetails.Add(versionDetails);
                    }
                }
            }
            else
            {
                // Reached only when there is no successful history entry at all.
                restoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.NeverBackedUp;
            }

            // Also reached when entries exist but the latest one has no name. The info file is a
            // best-effort fallback, and if it fails the name stays empty and RestoreStatus is left
            // unchanged.
            if (string.IsNullOrEmpty(restoreDetails.VirtualMachineName))
            {
                try
                {
                    Tracer.Warn("Unable to get Vm Details.  Try and build vm details manually using vm info file.", this, "PopulateEntityRestoreDetails");

                    var vmInfoFile = backupManager.GetVirtualMachineInfoFile(cancellation);
                    restoreDetails.VirtualMachineName = vmInfoFile?.VirtualMachineName;
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Unable to get Vm Details manually - ignoring error.", ex, this, "PopulateEntityRestoreDetails");
                }
            }
        }

        /// <summary>
        /// Never throws for a virtual machine entity. A missing store file maps to
        /// NeverBackedUp and any other failure maps to Error.
        /// </summary>
        public EntityRestoreDetails ObtainRestoreDetails(BackupLocation location, Guid realmId,
            EntityIdentifier entity, IStoreQueryOperation storeQueryOperation,
            string tempFolder, CancellationToken cancellation)
        {
            // Checked before the try block, so the ArgumentException reaches the caller;
            // RestoreLocator only routes VirtualMachine entities here.
            if (entity.EntityType != EntityIdentifier.EntityTypes.VirtualMachine)
            {
                throw new ArgumentException("Entity expected to be a VirtualMachine", "entity");
            }

            var restoreDetails = new VirtualMachineRestoreDetails();
            restoreDetails.RealmId = realmId;
            restoreDetails.Entity = entity;

            // SourcePath holds the realm id as text, in the default hyphenated GUID format.
            restoreDetails.SourcePath = realmId.ToString();

            try
            {
                this.PopulateEntityRestoreDetails(restoreDetails, storeQueryOperation, tempFolder, cancellation);
            }
            catch (StoreFileNotFoundException)
            {
                Tracer.Warn("StoreFileNotFoundException", this, "ObtainRestoreDetails");
                restoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.NeverBackedUp;
            }
            catch (Exception e)
            {
                Tracer.Warn($"Failed for realm {realmId} entity {entity}", e, this, "ObtainRestoreDetails");
                restoreDetails.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.Error;
            }
            return restoreDetails;
        }
    }
}
