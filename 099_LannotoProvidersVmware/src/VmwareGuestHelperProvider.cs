namespace Lannoto.Providers.Vmware
{
    using Lannoto.Contracts.Data.Vmware.GuestHelper;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Vmware;

    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The Vmware guest helper provider.
    /// </summary>
    public class VmwareGuestHelperProvider : IVmwareGuestHelperProvider
    {
        /// <summary>
        /// The log provider.
        /// </summary>
        public ILogProvider LogProvider { get; set; }

        /// <summary>
        /// The vmware backup provider.
        /// </summary>
        public IVmwareBackupProvider VmwareBackupProvider { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VmwareGuestHelperProvider"/> class. 
        /// </summary>
        /// <param name="vmwareBackupProvider">
        /// The vmware backup provider.
        /// </param>
        /// <param name="logProvider">
        /// The log provider.
        /// </param>
        public VmwareGuestHelperProvider(IVmwareBackupProvider vmwareBackupProvider, ILogProvider logProvider = null)
        {
            // LogProvider is never null after construction. The backup provider is stored as given
            // and may be null.
            LogProvider = logProvider ?? new BlankLogProvider();
            VmwareBackupProvider = vmwareBackupProvider;
        }

        /// <summary>
        /// The deploy guest helper.
        /// </summary>
        /// <param name="pathToExecutable">
        /// The path to executable.
        /// </param>
        /// <param name="attemptSmb">
        /// The attempt smb.
        /// </param>
        private void DeployGuestHelper(string pathToExecutable, bool attemptSmb = false)
        {
        }

        /// <summary>
        /// The remove guest helper.
        /// </summary>
        private void RemoveGuestHelper()
        {
        }

        /// <summary>
        /// The save guest credentials.
        /// </summary>
        /// <param name="credentials">
        /// The credentials.
        /// </param>
        private void SaveGuestCredentials(GuestCredentials credentials)
        {
        }

        /// <summary>
        /// The is helper responsive.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool IsHelperResponsive()
        {
            return false;
        }

        /// <summary>
        /// The guest os supported.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool GuestOsSupported()
        {
            return false;
        }

        /// <summary>
        /// The vss register lannoto writer.
        /// </summary>
        private void VssRegisterLannotoWriter()
        {
        }

        /// <summary>
        /// The vss deregister lannoto writer.
        /// </summary>
        private void VssDeregisterLannotoWriter()
        {
        }

        /// <summary>
        /// The vss prepare writers.
        /// </summary>
        private void VssPrepareWriters()
        {
        }

        /// <summary>
        /// The vss get list of writers.
        /// </summary>
        private void VssGetListOfWriters()
        {
        }

        /// <summary>
        /// The vss take snapshot.
        /// </summary>
        private void VssTakeSnapshot()
        {
        }

        /// <summary>
        /// The vss poll for freeze event.
        /// </summary>
        /// <param name="error">
        /// The error.
        /// </param>
        /// <returns>
        /// The <see cref="FreezeRequestResult"/>.
        /// </returns>
        private FreezeRequestResult VssPollForFreezeEvent(out Exception error)
        {
            error = null;
            return default(FreezeRequestResult);
        }

        /// <summary>
        /// The vss poll for completed event.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool VssPollForCompletedEvent()
        {
            return false;
        }

        /// <summary>
        /// The vss release freeze.
        /// </summary>
        private void VssReleaseFreeze()
        {
        }

        /// <summary>
        /// The vss successful snapshot.
        /// </summary>
        /// <param name="backupComponentsDocument">
        /// The backup components document.
        /// </param>
        /// <param name="writerMetadata">
        /// The writer metadata.
        /// </param>
        /// <param name="error">
        /// The error.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool VssSuccessfulSnapshot(out string backupComponentsDocument, out List<string> writerMetadata, out Exception error)
        {
            backupComponentsDocument = null;
            writerMetadata = null;
            error = null;
            return false;
        }

        /// <summary>
        /// The vss get snapshot details.
        /// </summary>
        private void VssGetSnapshotDetails()
        {
        }

        /// <summary>
        /// The vss check metadata.
        /// </summary>
        /// <param name="backupComponentsDocument">
        /// The backup components document.
        /// </param>
        /// <param name="writerMetadata">
        /// The writer metadata.
        /// </param>
        /// <returns>
        /// The <see cref="OperationResult"/>.
        /// </returns>
        private OperationResult VssCheckMetadata(string backupComponentsDocument, List<string> writerMetadata)
        {
            return OperationResult.Successful;
        }

        /// <summary>
        /// The vss complete backup.
        /// </summary>
        /// <param name="success">
        /// The success.
        /// </param>
        private void VssCompleteBackup(bool success)
        {
        }

        /// <summary>
        /// The vmware create snapshot.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string VmwareCreateSnapshot()
        {
            return string.Empty;
        }

        /// <summary>
        /// The vmware delete snapshot.
        /// </summary>
        private void VmwareDeleteSnapshot()
        {
        }

        /// <summary>
        /// The vmware attempt fallback.
        /// </summary>
        private void VmwareAttemptFallback()
        {
        }

        /// <summary>
        /// The vmware get vss metadata.
        /// </summary>
        /// <param name="backupComponentsDocument">
        /// The backup components document.
        /// </param>
        /// <param name="writerMetadata">
        /// The writer metadata.
        /// </param>
        /// <param name="error">
        /// The error.
        /// </param>
        private void VmwareGetVssMetadata(out string backupComponentsDocument, out List<string> writerMetadata, out Exception error)
        {
            backupComponentsDocument = null;
            writerMetadata = null;
            error = null;
        }

        /// <summary>
        /// The vmware check metadata.
        /// </summary>
        /// <param name="backupComponentsDocument">
        /// The backup components document.
        /// </param>
        /// <param name="writerMetadata">
        /// The writer metadata.
        /// </param>
        /// <returns>
        /// The <see cref="OperationResult"/>.
        /// </returns>
        private OperationResult VmwareCheckMetadata(string backupComponentsDocument, List<string> writerMetadata)
        {
            return OperationResult.PartiallySuccessful;
        }

        /// <summary>
        /// The perform snapshot.
        /// </summary>
        /// <param name="vmId">
        /// The vm id.
        /// </param>
        /// <param name="operationDetails">
        /// The operation details.
        /// </param>
        public void PerformSnapshot(string vmId, out OperationDetails operationDetails)
        {
            // Lets setup some variables to track progress
            operationDetails = new OperationDetails
                                   {
                                       BackupComponentsDocument = string.Empty,
                                       ChangesetId = String.Empty,
                                       VmId = vmId,
                                       Result = OperationResult.PerfectFailure
                                   };

            // This flag is set only after DeployGuestHelper returns. The outer finally therefore
            // removes the helper only if deployment did not throw.
            bool helperLaunched = false;
            // The fallback runs after the outer finally, outside the catch. This flag carries the
            // failure past the point where the helper is removed.
            bool initialOperationFailed = false;

            try
            {
                // Each ALTERR code marks the step that failed. The catch below wraps every one of
                // them as the inner exception of ALTERR_VMWAREHELPER_005.
                if (!GuestOsSupported())
                {
                    throw new Exception("ALTERR_VMWAREHELPER_001");
                }

                DeployGuestHelper(string.Empty, true);
                helperLaunched = true;

                if (!IsHelperResponsive())
                {
                    throw new Exception("ALTERR_VMWAREHELPER_002");
                }

                // Once the writer is registered, the inner finally deregisters it on every path,
                // including freeze and snapshot failures.
                VssRegisterLannotoWriter();

                try
                {
                    VssPrepareWriters();

                    VssTakeSnapshot();
                    FreezeRequestResult result;
                    Exception freezeError;
                    // Polls every 1000 ms until the state leaves FreezePending. freezeError is
                    // only read when the final result is FreezeFailure.
                    while ((result = VssPollForFreezeEvent(out freezeError)) == FreezeRequestResult.FreezePending)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (result == FreezeRequestResult.FreezeFailure)
                    {
                        throw new Exception("ALTERR_VMWAREHELPER_003", freezeError);
                    }

                    // The VMware snapshot is taken while the guest is frozen, between the freeze
                    // event and VssReleaseFreeze. Its id becomes ChangesetId.
                    operationDetails.ChangesetId = this.VmwareCreateSnapshot();

                    // From here on a VMware snapshot exists. Any failure deletes it before
                    // rethrowing; on success it stays until BackupComplete removes it.
                    try
                    {
                        this.VssReleaseFreeze();

                        // Polls every 1000 ms again, this time for the completed event after the
                        // freeze is released.
                        while (!this.VssPollForCompletedEvent())
                        {
                            System.Threading.Thread.Sleep(1000);
                        }

                        string backupComponentsDocument;
                        List<string> writerMetadata;
                        Exception initialSnapshotError;

                        if (!this.VssSuccessfulSnapshot(out backupComponentsDocument, out writerMetadata, out initialSnapshotError))
                        {
                            throw new Exception("ALTERR_VMWAREHELPER_004", initialSnapshotError);
                        }

                        // The document and metadata are stored only when VSS reports success.
                        // Otherwise they keep their starting values.
                        operationDetails.BackupComponentsDocument = backupComponentsDocument;
                        operationDetails.WriterMetadata = writerMetadata;

                        // Result is set from the metadata check only on this path. Any earlier
                        // exception leaves it at PerfectFailure until the fallback runs.
                        operationDetails.Result = this.VssCheckMetadata(backupComponentsDocument, writerMetadata);
                    }
                    catch
                    {
                        this.VmwareDeleteSnapshot();
                        throw;
                    }
                }
                finally
                {
                    // Finally release the writer.
                    VssDeregisterLannotoWriter();
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown. All failures on this path are reported through
                // operationDetails, with the original exception kept as the inner one.
                initialOperationFailed = true;
                operationDetails.InitialError = new Exception("ALTERR_VMWAREHELPER_005", ex);
            }
            finally
            {
                if (helperLaunched)
                {
                    try
                    {
                        // A failure to remove the helper is swallowed so it cannot hide the
                        // original error or stop the fallback.
                        RemoveGuestHelper();
                    }
                    catch (Exception)
                    {
                        //silently fail
                    }
                }
            }

            // By now the helper has been removed and the writer deregistered, so the fallback
            // starts with neither in place.
            if (initialOperationFailed)
            {
                try
                {
                    this.VmwareAttemptFallback();

                    string backupComponentsDocument;
                    List<string> writerMetadata;
                    Exception fallbackError;

                    this.VmwareGetVssMetadata(out backupComponentsDocument, out writerMetadata, out fallbackError);
                    
                    if (fallbackError == null)
                    {
                        operationDetails.Result = VmwareCheckMetadata(backupComponentsDocument, writerMetadata);
                    }
                    else
                    {
                        operationDetails.Result = OperationResult.PartiallySuccessful;
                    }
                }
                catch (Exception exception)
                {
                    // Any exception in the fallback sets DefiniteFailure. InitialError is kept, so
                    // both errors reach the caller.
                    operationDetails.FallbackError = new Exception("ALTERR_VMWAREHELPER_006", exception);
                    operationDetails.Result = OperationResult.DefiniteFailure;
                }
            }
        }

        /// <summary>
        /// The backup complete.
        /// </summary>
        /// <param name="vmId">
        /// The vm id.
        /// </param>
        /// <param name="backupSuccess">
        /// The backup success.
        /// </param>
        /// <param name="error">
        /// The error.
        /// </param>
        public void BackupComplete(string vmId, bool backupSuccess, out Exception error)
        {
            // The steps run in order and stop at the first exception, so later steps are skipped.
            // The snapshot is deleted last, after the writer and helper are gone. Errors come back
            // in the out parameter and are never thrown.
            error = null;
            try
            {
                this.VssCompleteBackup(backupSuccess);
                VssDeregisterLannotoWriter();
                RemoveGuestHelper();
                VmwareDeleteSnapshot();
            }
            catch (Exception exception)
            {
                error = new Exception("ALTERR_VMWAREHELPER_007", exception);
            }
        }
    }
}
