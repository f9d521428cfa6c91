/*
 * Picks the controller class for a job from its operation type and constructs it with the shared
 * provider factory and the caller's log provider. A new controller is created on every call;
 * nothing is cached between calls.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Services.OffsiteServer.Library.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.ConfigBackup;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    internal class OffsiteServerOperationControllerManager : IOperationControllerManager
    {
        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly IConfigBackupFileDownload configBackupFileDownloader;

        public OffsiteServerOperationControllerManager(IOffsiteServerProviderFactory providerFactory,
            IConfigBackupFileDownload configBackupFileDownloader)
        {
            this.providerFactory = providerFactory;
            this.configBackupFileDownloader = configBackupFileDownloader;
        }

        public IOffsiteServerOperationController GetOperationControllerInstance(ILogProvider logProvider, Job job,
            bool remote, string remoteInvokerAddress = "")
        {
            // Reads job.JobType.OperationType, so a null job or job type throws before any
            // controller is built.
            switch (job.JobType.OperationType)
            {
                case JobOperationType.RemoteSecondaryBackup:
                    return new RemoteSecondaryBackupController(job, providerFactory, logProvider);

                case JobOperationType.RemoteSecondaryRestore:
                    return new RemoteSecondaryRestoreController(job, providerFactory, logProvider);

                case JobOperationType.SeedImport:
                    return new SeedImportController(job, providerFactory, logProvider);

                case JobOperationType.ReverseSeedExport:
                    return new ReverseSeedExportController(job, providerFactory, logProvider);

                // Both retention cleanup kinds, remote and scheduled, are handled by the same
                // controller class.
                case JobOperationType.RemoteRetentionCleanup:
                case JobOperationType.ScheduledRetentionCleanup:
                    return new RemoteRetentionCleanupController(job, providerFactory, logProvider);

                case JobOperationType.RemoteSecondaryReplicationSeedImport:
                    return new RemoteSecondaryReplicationSeedImportController(job, providerFactory, logProvider);

                // Only the config backup controller receives the file downloader passed to this
                // manager's constructor.
                case JobOperationType.AosConfigBackup:
                    return new AOSConfigBackupController(job, providerFactory, configBackupFileDownloader, logProvider);

                case JobOperationType.RemoteFreeSpaceWizard:
                    return new RemoteFreeSpaceWizardOperationController(job, providerFactory, logProvider);

                // Any operation type not listed above throws NotSupportedException instead of
                // returning null.
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
