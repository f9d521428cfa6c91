/*
 * Runs one secondary restore session for a caller. StartRestoreOperation must come first: it
 * creates the OperationState with a linked cancellation source, starts the session on the
 * connection and prepares a SecondaryRestore. The restore and config methods throw
 * InvalidOperationException until a descriptor is stored. Each remote call catches its exception,
 * records it on OperationState as a server failure and then raises the state's error, so the
 * caller sees a failure even when it was recorded elsewhere on the same state.
 * StopRestoreOperation adjusts the status from that state before closing the session, and Dispose
 * releases the provider, clears the key and disposes the token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Operation.Providers.Restore
{
    public class SecondaryRestoreOperation : ISecondaryRestoreOperation, IDisposable
    {
        #region Public Properties
        /// <summary>
        /// Null until StartRestoreOperation runs; it is the shared error, warning and cancellation
        /// state for the whole session.
        /// </summary>
        public OperationState OperationState { get; private set; }
        #endregion

        #region Private Fields
        private readonly ISecondaryRestoreConnection restoreConnection;
        private readonly IRestoreOptions restoreOptions;
        private readonly ITubeOptions tubeOptions;
        private readonly IConcurrencyOptionsResolver concurrencyOptionsResolver;

        private ISecondaryTargetRestoreProvider restoreProvider;
        private SecondaryRestoreOpDescriptor restoreDescriptor;
        private SecondaryRestore secondaryRestore;

        private IProgress<SecondaryRestoreProgress> progress;
        /// <summary>
        /// Holds the last successful RestoreEntity result; it stays null if the restore failed or
        /// never ran, and is passed to StopSession as is.
        /// </summary>
        private RestoreOperationResult restoreOperationResult;
        #endregion

        #region Constructors and Initializers
        public SecondaryRestoreOperation(
            ISecondaryRestoreConnection secondaryRestoreConnection, 
            IRestoreOptions restoreOptions,  
            ITubeOptions tubeOptions,
            IConcurrencyOptionsResolver concurrencyOptionsResolver)
        {
            this.restoreConnection = secondaryRestoreConnection;
            this.tubeOptions = tubeOptions;
            this.restoreOptions = restoreOptions;
            this.concurrencyOptionsResolver = concurrencyOptionsResolver;
        }
        #endregion

        #region Restore API Methods
        public void StartRestoreOperation(SecondaryRestoreOpDescriptor restoreDescriptor, IProgress<SecondaryRestoreProgress> progress, CancellationToken cancellationToken)
        {
            if (restoreDescriptor == null)
            {
                throw new ArgumentNullException("Restore Descriptor must be supplied");
            }

            // A linked source lets the operation cancel itself while still honouring the caller's
            // token.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            OperationState = new OperationState(cancellationTokenSource, cancellationToken);
            this.restoreDescriptor = restoreDescriptor;
            this.progress = progress;
            
            // Concurrency settings are resolved for the restore session type and the descriptor's
            // restore location.
            var concurrencyConfig = concurrencyOptionsResolver.Resolve(SessionType.Restore, restoreDescriptor.RestoreLocation);

            // The session must be started first because SecondaryRestore is built around the
            // provider it returns.
            restoreProvider = restoreConnection.StartSession(restoreDescriptor, OperationState, progress);

            secondaryRestore = new SecondaryRestore(restoreProvider, restoreOptions, tubeOptions, concurrencyConfig);
            secondaryRestore.SetupRestore(restoreDescriptor, progress, OperationState);
        }

        public RestoreOperationResult RestoreEntity(Func<SourceFile, ILease<Stream>> streamFactory, bool orderedWriterFetch, bool processBlankBlocks)
        {
            if (restoreDescriptor == null)
            {
                throw new InvalidOperationException("Session must be started before restoring the entity");
            }

            try
            {
                // Exceptions are not rethrown directly; they go through OperationState so the
                // check below is the only exit for errors.
                this.restoreOperationResult = secondaryRestore.RestoreEntity(streamFactory, orderedWriterFetch, processBlankBlocks);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to restore entity", ex, this);
                OperationState.SetError(ex, OperationStateType.ServerFailure);
            }

            // Checked even after a normal return, so an error recorded on the state by anything
            // holding it still fails the call.
            var exception = OperationState.Exception;
            if (exception != null)
            {
                throw exception;
            }

            return this.restoreOperationResult;
        }

        public RestoreData GetRestoreData()
        {
            if (restoreDescriptor == null)
            {
                throw new InvalidOperationException("Session must be started before getting the config ids");
            }

            RestoreData restoreData = null;

            try
            {
                restoreData = restoreConnection.GetRestoreData();
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to get restore data", ex, this);
                OperationState.SetError(ex, OperationStateType.ServerFailure);
            }

            OperationState.ThrowIfError();
            return restoreData;
        }

        public void DownloadConfigFile(Stream destination, string cfgId)
        {
            if (restoreDescriptor == null)
            {
                throw new InvalidOperationException("Session must be started before downloading the config files");
            }

            Tracer.Info("Downloading config: " + cfgId, this);

            try
            {
                byte[] cfgFile = restoreConnection.GetConfig(cfgId);

                Tracer.Info($"Downloaded {cfgFile.Length} bytes", this);
                // Reads the downloaded bytes through a read-only stream and writes the decrypted,
                // decompressed config into the caller's destination using QuickLZ level 1 and the
                // descriptor's key.
                using (MemoryStream stream = new MemoryStream(cfgFile, writable: false))
                {
                    ChannelExpress.Decompress(
                        stream,
                        destination,
                        Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism,
                        (string)null,
                        CompressionAlgorithm.QuickLZLevel1,
                        restoreDescriptor.EncryptionKey,
                        (Telemetry)null,
                        true,
                        true
                    );

                    Tracer.Info("Config data untreated", this);
                }
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Download failed", ex, this);
                OperationState.SetError(ex, OperationStateType.ServerFailure);
            }
            OperationState.ThrowIfError();
        }

        public IEnumerable<string> GetAllConfigFileIds()
        {
            if (restoreDescriptor == null)
            {
                throw new InvalidOperationException("Session must be started before getting the config ids");
            }

            IEnumerable<string> cfgIds = null;

            try
            {
                cfgIds = restoreConnection.GetAllConfigIds();
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to Get All ConfigFile Ids.", ex, this);
                OperationState.SetError(ex, OperationStateType.ServerFailure);
            }

            OperationState.ThrowIfError();
            return cfgIds;
        }

        public void StopRestoreOperation(GroundLayerOperationStatus status)
        {
            // For example, a recorded exception with Success reports Fail, and warnings with
            // Success report Warning; any status other than Success is passed on unchanged.
            if (OperationState.Exception != null && status == GroundLayerOperationStatus.Success)
            {
                Tracer.Info("Operation state has exception but status was success, overwriting status", this);
                status = GroundLayerOperationStatus.Fail;
            }
            else if (OperationState.Warnings.Any() && status == GroundLayerOperationStatus.Success)
            {
                status = GroundLayerOperationStatus.Warning;
            }

            restoreConnection.StopSession(status, restoreOperationResult);
        }

        public void Dispose()
        {
            Tracer.Info("Disposing", this);

            restoreProvider?.Dispose();

            // The key is cleared after the provider is disposed, so the provider no longer uses
            // it.
            restoreDescriptor?.EncryptionKey?.Clear();
            OperationState?.CancellationTokenSource.Dispose();
        }
        #endregion
    }
}
