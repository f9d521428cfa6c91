using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Factories;
using Lannoto.Store.Operation.Backup.Contracts;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Contracts.OptionSupport;
using System;
using System.Threading;

namespace Lannoto.Store.Operation.Providers
{
    /// <summary>
    /// This class performs the work of asking the ground layer for files that need to be backed up
    /// </summary>
    public class SecondaryBackupOperation : ISecondaryBackupOperation
    {
        private readonly ITubeOptions tubeOptions;
        private readonly IBackupOptions backupOptions;
        private readonly IStoreRestoreSessionFactory restoreFactory;
        private readonly ISecondaryBackupConnection connectionProvider;
        private readonly IConcurrencyOptionsResolver concurrencyOptionsResolver;

        /// <summary>
        /// Backing Secondary source backup provider
        /// </summary>
        private ISecondaryTargetBackupProvider secondaryTargetBackupProvider;

        private SecondaryBackup secondaryBackup;

        public OperationState State { get; private set; }

        /// <summary>
        /// Constructs an instance of the backup operation class
        /// </summary>
        /// <param name="tubeOptions">Options for tube framework</param>
        /// <param name="backupOptions">Options that are affected by backups</param>
        /// <param name="secondaryBackupConnection">Connection to the ground layer to get the secondary backup provider</param>
        /// <param name="storeRestoreFactory">Used to get connection to ground layer and create restore session</param>
        public SecondaryBackupOperation(
                                ITubeOptions tubeOptions,
                                IBackupOptions backupOptions,
                                ISecondaryBackupConnection secondaryBackupConnection,
                                IStoreRestoreSessionFactory storeRestoreFactory,
                                IConcurrencyOptionsResolver concurrencyOptionsResolver)
        {
            this.tubeOptions = tubeOptions;
            this.backupOptions = backupOptions;
            connectionProvider = secondaryBackupConnection;
            restoreFactory = storeRestoreFactory;
            this.concurrencyOptionsResolver = concurrencyOptionsResolver;
        }

        /// <summary>
        /// Conducts a backup of job to the secondary
        /// </summary>
        /// <param name="backupDescriptor">Details of the backup job to take backup of</param>
        /// <param name="progress">Handler that events will be sent to</param>
        /// <param name="cancellationToken">Token that allows self cancellation</param>
        /// <returns>Result of the operation, BackupTaken is true if a backup was taken</returns>
        public BackupOperationResult TakeBackup(SecondaryBackupOpDescriptor backupDescriptor, IProgress<SecondaryBackupProgress> progress, CancellationToken cancellationToken)
        {
            BackupOperationResult result = null;
            bool backupTaken = false;
            bool backupAvailable = false;
            if (backupDescriptor == null)
            {
                throw new ArgumentNullException("Backup descriptor must be supplied");
            }
            if (progress == null)
            {
                throw new ArgumentNullException("Progress handler must be supplied");
            }
            Tracer.Info("Operation descriptor", backupDescriptor, this, "TakeBackup");

            // The linked source lets the operation cancel itself through State as well as follow
            // the caller's token.
            using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                State = new OperationState(tokenSource, cancellationToken);

                IStoreRestoreSession restoreSession = null;
                var restoreStarted = false;
                try
                {
                    restoreSession = restoreFactory.GetStoreRestoreSession(
                        backupDescriptor.SourceBackupLocation,
                        true,
                        backupDescriptor.SourceRealmId);

                    var realmDetails = restoreSession.GetRealmDetails();
                    Tracer.Info("Source Realm Details", realmDetails, this, "TakeBackup");

                    // The provider is stored before setup so the finally block can call End on it
                    // even when setup or the copy fails.
                    secondaryTargetBackupProvider = connectionProvider.StartSession(backupDescriptor,realmDetails,progress, this.State);

                    // Create instance of backup class
                    secondaryBackup = new SecondaryBackup(secondaryTargetBackupProvider, progress, tubeOptions, backupOptions,
                        concurrencyOptionsResolver.Resolve(backupDescriptor.SessionType, backupDescriptor.TargetBackupLocation));

                    try
                    {
                        secondaryBackup.SetupBackupSession(restoreSession, backupDescriptor,State);
                        // Set only after setup succeeds, so EndRestoreSession is never called for
                        // a session that was never started.
                        restoreStarted = true;
                        // Start a session with the secondary target
                        if (secondaryTargetBackupProvider.Start(State))
                        {
                            Tracer.Info("Secondary target provider started", this, "TakeBackup");
                            Tracer.Info("Starting Entity Copy", this, "TakeBackup");
                            // Main function of this backup operation, copy the files over to the secondary target
                            secondaryBackup.CopyEntity();
                            Tracer.Info("Entity Transferred to secondary location successfully", this, "TakeBackup");
                            backupTaken = true;
                            backupAvailable = true;
                        }
                        else
                        {
                            Tracer.Info("Secondary backup was already found", this, "TakeBackup");
                            backupTaken = true;
                            backupAvailable = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Fatal("Failed to transfer entity", e, this, "TakeBackup");

                        // The exception is recorded on State as well as rethrown, and the finally
                        // block throws it again from State.
                        var ex = State.SetError(e, OperationStateType.LocalFailure);

                        connectionProvider.SessionError(ex);

                        throw ex;
                    }
                }
                finally
                {
                    Tracer.Info("Sending end command", this, "TakeBackup");

                    try
                    {
                        // Perform cleanup actions
                        if (secondaryTargetBackupProvider != null)
                        {
                            secondaryTargetBackupProvider.End();
                        }

                        result = connectionProvider.StopSession(backupTaken);
                        // StopSession gets backupTaken, but the caller sees backupAvailable, which
                        // is false when the version already existed on the target.
                        result.BackupTaken = backupAvailable;
                        var exitState = State.Type;
                        if (restoreStarted)
                        {
                            // The ground layer is told the final outcome, mapped from the state
                            // type as it stands after the copy.
                            secondaryBackup.StopBackupSession(OperationState.ToGroundLayerOperationStatus(exitState));
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Failed to end job", e, this, "TakeBackup");
                        // Cleanup failures are recorded instead of thrown so that the recorded
                        // error is raised below; an earlier error is not replaced by this one.
                        State.SetError(e,OperationStateType.LocalFailure);
                    }
                    var originalException = State.Exception;
                    if (originalException != null)
                    {
                        // When an error is thrown here the restore session is not released,
                        // because Release comes after this throw.
                        throw originalException;
                    }
                    // Release our reference to the restore session
                    restoreFactory.Release(restoreSession);
                }
            }
            return result;
        }
    }
}
