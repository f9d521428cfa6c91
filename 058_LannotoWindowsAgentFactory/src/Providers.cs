/*
 * Builds the agent's controllers and their providers by constructing new objects on every call,
 * with no caching. As a result, one controller gets its own provider instances, and the
 * disk-contents provider it receives holds yet another VSS provider. GetController maps a
 * ControllerType to a concrete controller and wires in the collaborators that type needs, passing
 * the caller's store, logger and cancellation token straight through. The only state shared by
 * everything built here is the profile folder, which feeds every FolderPaths instance. The public
 * helpers also create stores, catalogue stores, hyper operations, log sources and one-shot disk
 * queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Paths;
using Lannoto.WindowsAgent.Providers.Hyper;
using Lannoto.WindowsAgent.Providers.Cbt;
using Lannoto.WindowsAgent.Providers.Vss;
using Lannoto.WindowsAgent.Providers.DataTransfer;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue;
using Lannoto.WindowsAgent.Providers.SblStore;
using Lannoto.WindowsAgent.Providers.DiskContents;
using Lannoto.WindowsAgent.Providers.Controller;
using Lannoto.WindowsAgent.Providers.NTFSParser;

namespace Lannoto.WindowsAgent.Factory
{
    public class Providers
    {
        /// <summary>
        /// Set once in the constructor and passed to every FolderPaths created by
        /// GetFolderPathsProvider, so all providers from one factory resolve paths against the same
        /// profile folder.
        /// </summary>
        private readonly string profileFolder;

        /// <summary>
        /// The default empty string is passed unchanged to FolderPaths, which decides what an empty
        /// profile folder means.
        /// </summary>
        public Providers(string profileFolder = "")
        {
            this.profileFolder = profileFolder;
        }

        /// <summary>
        /// GetController switches on this value, and any value it does not handle falls through to
        /// the default branch.
        /// </summary>
        public enum ControllerType
        {
            Backup,
            RestoreDisk,
            RestoreVm,
            OffsiteCopy,
            OffsiteRestore,
            OffsiteVmRestore,
            FileLevelBackup,
            FileLevelRestore,
            FileLevelRestoreZip
        }

        /// <summary>
        /// Each branch casts controllerParameters with "as", so a parameters object of the wrong
        /// subtype does not throw here. For example, RestoreParameters passed with Backup reaches
        /// BackupController as null.
        /// </summary>
        public IController GetController(Guid jobId, ControllerType controllerType,
            ControllerParameters controllerParameters, IStore storeProvider, ITraceSource logger,
            CancellationToken cancellationToken)
        {
            switch (controllerType)
            {
                case ControllerType.Backup:
                    // Backup is the only non-file branch that gets both VSS and change-tracking
                    // providers, plus the cancellation token.
                    return new BackupController(jobId, controllerParameters as BackupParameters,
                        GetDiskContentsProvider(logger), GetDataTransferProvider(storeProvider, logger), storeProvider,
                        GetVssProvider(logger), GetCbtProvider(logger), GetFolderPathsProvider(), logger,
                        cancellationToken);

                // Takes the same collaborators as Backup, with an NTFS parser added before the
                // logger.
                case ControllerType.FileLevelBackup:
                    return new FlbController(jobId, controllerParameters as FileBackupParameters,
                        GetDiskContentsProvider(logger), GetDataTransferProvider(storeProvider, logger), storeProvider,
                        GetVssProvider(logger), GetCbtProvider(logger), GetFolderPathsProvider(),
                        GetNtfsProvider(logger), logger, cancellationToken);

                // RestoreDisk and RestoreVm receive identical collaborators and no cancellation
                // token; only the controller class differs.
                case ControllerType.RestoreDisk:
                    return new RestoreDiskController(jobId, controllerParameters as RestoreParameters,
                        GetDataTransferProvider(storeProvider, logger), storeProvider, GetHyperOperationsProvider(logger),
                        GetDiskContentsProvider(logger), GetTimeStampsProvider(), GetFolderPathsProvider(), logger);

                case ControllerType.RestoreVm:
                    return new RestoreVmController(jobId, controllerParameters as RestoreParameters,
                        GetDataTransferProvider(storeProvider, logger), storeProvider, GetHyperOperationsProvider(logger),
                        GetDiskContentsProvider(logger), GetTimeStampsProvider(), GetFolderPathsProvider(), logger);

                // FileLevelRestore and FileLevelRestoreZip share one argument list, including the
                // NTFS parser and cancellation token; they differ only in the controller class
                // built.
                case ControllerType.FileLevelRestore:
                    return new FlrController(jobId, controllerParameters as FileRestoreParameters,
                        GetDataTransferProvider(storeProvider, logger), storeProvider,
                        GetHyperOperationsProvider(logger), GetDiskContentsProvider(logger),
                        GetTimeStampsProvider(), GetFolderPathsProvider(), GetNtfsProvider(logger), logger,
                        cancellationToken);

                case ControllerType.FileLevelRestoreZip:
                    return new FlrZipController(jobId, controllerParameters as FileRestoreParameters,
                        GetDataTransferProvider(storeProvider, logger), storeProvider,
                        GetHyperOperationsProvider(logger), GetDiskContentsProvider(logger),
                        GetTimeStampsProvider(), GetFolderPathsProvider(), GetNtfsProvider(logger), logger,
                        cancellationToken);
                    
                // OffsiteCopy gets only the store, logger and token, with no data-transfer or path
                // provider.
                case ControllerType.OffsiteCopy:
                    return new OffsiteCopyController(jobId, controllerParameters as OffsiteCopyParameters, storeProvider,
                        logger, cancellationToken);

                // Both offsite restore variants take hyper operations, time stamps and paths but
                // no data-transfer or disk-contents provider.
                case ControllerType.OffsiteRestore:
                    return new OffsiteRestoreController(jobId, controllerParameters as OffsiteRestoreParameters,
                        storeProvider, GetHyperOperationsProvider(logger), GetTimeStampsProvider(),
                        GetFolderPathsProvider(), logger, cancellationToken);

                case ControllerType.OffsiteVmRestore:
                    return new OffsiteRestoreVmController(jobId, controllerParameters as OffsiteRestoreParameters,
                        storeProvider, GetHyperOperationsProvider(logger), GetTimeStampsProvider(),
                        GetFolderPathsProvider(), logger, cancellationToken);
                
                // A ControllerType without a case yields null rather than an exception, so callers
                // must check the result.
                default:
                    return null;
            }
        }

        // SBL Storage creation.
        public IStore GetSblStoreProvider(ILocationDetails repositoryLocation, ITraceSource logger)
        {
            // The store receives its own new FolderPaths and PathTimeStamps, built from this
            // factory's profile folder.
            return new SblStoreProvider(repositoryLocation, GetFolderPathsProvider(), GetTimeStampsProvider(), logger);
        }

        // Get disk details
        public Dictionary<PhysicalDisk, List<PartitionDetails>> GetDisksAndPartitions(ITraceSource logger)
        {
            // Builds a throwaway DiskContentsProvider, with its own VSS provider, just for this
            // single query.
            return new DiskContentsProvider(GetVssProvider(logger), GetFolderPathsProvider(), logger)
                .GetDisksAndPartitions();
        }

        public Dictionary<PhysicalDisk, List<VolumeDetails>> GetDisksAndVolumes(ITraceSource logger)
        {
            // Same construction as GetDisksAndPartitions, but returns volume details, with true
            // passed to GetVolumeDetails.
            return new DiskContentsProvider(GetVssProvider(logger), GetFolderPathsProvider(), logger)
                .GetVolumeDetails(true);
        }

        public ITraceSource GetLogProvider(bool backup)
        {
            // The log file lives in ControllerLogsFolder and takes a timestamped name built from
            // "Backup" when backup is true and from "Restore" otherwise.
            return new TraceSource
            (
                Path.Combine(GetFolderPathsProvider().ControllerLogsFolder,
                    GetTimeStampsProvider().GetLogFileWithTimestamp(backup ? "Backup" : "Restore")), true
            );
        }

        public IHyperOperations GetHyperOperationsProvider(ITraceSource logger)
        {
            return new HyperOperations(logger);
        }

        public ICatalogueStore GetCatalogueStoreProvider(ITraceSource logger)
        {
            return new CatalogueStoreProvider(GetFolderPathsProvider(), logger);
        }

        private IDataTransfer GetDataTransferProvider(IStore storeProvider, ITraceSource logger)
        {
            // The caller's store is handed through unchanged, so the data-transfer provider and
            // the controller work against the same store instance.
            return new DataTransferProvider(storeProvider, logger, GetFolderPathsProvider());
        }

        private IDiskContents GetDiskContentsProvider(ITraceSource logger)
        {
            // Each call creates a fresh VssProvider, so two disk-contents providers never share
            // VSS state.
            return new DiskContentsProvider(GetVssProvider(logger), GetFolderPathsProvider(), logger);
        }

        private IVssProvider GetVssProvider(ITraceSource logger)
        {
            // The VSS provider gets its own FolderPaths and PathTimeStamps, separate from the ones
            // its caller uses.
            return new VssProvider(GetFolderPathsProvider(), GetTimeStampsProvider(), logger);
        }

        private ICbtProvider GetCbtProvider(ITraceSource logger)
        {
            return new CbtProvider(GetFolderPathsProvider(), logger);
        }

        private ITimeStamps GetTimeStampsProvider()
        {
            return new PathTimeStamps();
        }

        private IFolderPaths GetFolderPathsProvider()
        {
            // A new FolderPaths on every call; consistency between instances rests only on the
            // shared profileFolder value.
            return new FolderPaths(this.profileFolder);
        }

        private INtfsParser GetNtfsProvider(ITraceSource logger)
        {
            return new NtfsParserProvider(logger);
        }
    }
}
