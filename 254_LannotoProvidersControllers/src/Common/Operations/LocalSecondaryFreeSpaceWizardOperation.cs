/*
 * Runs the free-space wizard for a secondary backup location by handing it to a remote job rather
 * than deleting data here. The constructor forwards only the cutoff overrides in secondary-target
 * parameters. These are wrapped, together with the job, the location and the progress delegate, in
 * a FreeSpaceWizardJobContext that drives a RemoteJobRunner. FreeSpace runs that job and rejects
 * any non-success result, then stamps the controller's location details onto each returned billing
 * entry.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Controllers.Common.OffsiteProviders.JobContext;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.Controllers.Common.Operations {
    internal class LocalSecondaryFreeSpaceWizardOperation : IFreeSpaceWizardOperation {
        public LocalSecondaryFreeSpaceWizardOperation(Job job, IProviderFactory providerFactory, ILogProvider logger,
                                                      ServerBackupLocation serverBackupLocation,
                                                      FreeSpaceWizardParameters operationParameters,
                                                      RemoteJobContext.SetProgressObjectDelegate
                                                          setProgressObjectDelegate) {
            this.serverBackupLocation = serverBackupLocation;
            // Only CutoffOverrides is copied; the backup location reaches the remote side through
            // the job context instead.
            SecondaryTargetFreeSpaceWizardParameters secondaryTargetFreeSpaceWizardParameters =
                new SecondaryTargetFreeSpaceWizardParameters {
                    CutoffOverrides = operationParameters.CutoffOverrides
                };
            FreeSpaceWizardJobContext freeSpaceWizardJobContext =
                new FreeSpaceWizardJobContext(job, serverBackupLocation, secondaryTargetFreeSpaceWizardParameters,
                    setProgressObjectDelegate);
            remoteJobRunner = new RemoteJobRunner(freeSpaceWizardJobContext, providerFactory, logger);
        }

        /// <summary>
        /// Holds nothing that needs releasing, so Dispose does nothing.
        /// </summary>
        public void Dispose() {
        }

        public RetentionOperationResult FreeSpace() {
            // Blocks until the remote job returns, and expects the runner to hand back a
            // RetentionOperationResult; any other type makes the cast throw.
            RetentionOperationResult retentionOperationResult =
                (RetentionOperationResult) remoteJobRunner.RunJob();
            // Any JobResult other than SUCCESS is traced and raised as an exception carrying an
            // error code, so callers never receive a partial remote result.
            if (retentionOperationResult.JobResult != BaseResult.SUCCESS) {
                Tracer.Error($"Remote Free Space Wizard operation result: {retentionOperationResult.JobResult}",
                             this);
                throw new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_004");
            }

            FixStorageBillingVmDetails(retentionOperationResult);
            return retentionOperationResult;
        }

        /*
         * After performing the freeSpace wizard the returned StorageBillingVmDetails must contain information
         * regarding the backup location. That is information that remote worker machine does not have access to.
         * So here, we just overwrite that with information the controller has.
         */
        private void FixStorageBillingVmDetails(RetentionOperationResult result) {
            // Each entry is updated in place; cluster, VM identity and protected size from the
            // remote side are left untouched.
            foreach (StorageBillingVmDetails storageBillingVmDetails in result.StorageBillingVmDetailsList) {
                storageBillingVmDetails.BackupLocationId = serverBackupLocation.ID;
                storageBillingVmDetails.BackupLocationPath = serverBackupLocation.ToString();
                storageBillingVmDetails.BackupLocationPoolId = serverBackupLocation.BackupLocationPoolId;
                storageBillingVmDetails.BackupLocationType = serverBackupLocation.LocationType;
            }
        }

        /// <summary>
        /// Supplies no passwords, because decryption is handled by the remote job rather than here.
        /// </summary>
        public IEnumerable<string> GetUsedPasswords() {
            return Array.Empty<string>();
        }

        private readonly ServerBackupLocation serverBackupLocation;
        private readonly RemoteJobRunner remoteJobRunner;
    }
}
