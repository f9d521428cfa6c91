/*
 * Restores an entity from a secondary backup location by opening store sessions through an
 * `Inception` object taken from `SblStoreHelper`. `GetRestoreData` opens a short-lived realm
 * management session and query operation, prepares backup data in a temp folder and selects the
 * history entry for the requested version time, rejecting non-UTC timestamps. Config files, the
 * mapping file and single blocks are then served through a restore session that is created lazily
 * on top of a lazily started entity session. Blocks reach subscribers through `BlockReceived`, and
 * errors through `Progress` and the shared progress object. `End` or `Abort` disposes the
 * instance, ending the restore session and releasing both wrappers, after which no new session can
 * be started.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lannoto.Base;
using Lannoto.Common.Castle;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Provider.Deduplication.Utils;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Services.OffsiteServer.Library.Factories;
using Lannoto.Store.Operation.Genesis;
using static Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using JobClass = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
using Encoder = Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer.Encoder;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    internal sealed class SblAosRestoreLogic : ISecondaryTargetRestoreProvider
    {
        /// <summary>
        /// Names the temp subfolder and is also the object name reported by every
        /// `ObjectDisposedException` this class throws.
        /// </summary>
        private const string TempSubFolder = nameof(SblAosRestoreLogic);

        /// <summary>
        /// Every session and query operation in this class is created through this object.
        /// </summary>
        private readonly Inception _inception;
        private readonly JobClass _job;
        private readonly Guid _jobId;

        private readonly BaseProgressObject _progressObject;
        private readonly Action<BaseProgressObject> _setProgressObject;
        private readonly IOffsiteServerProviderFactory _providerFactory;
        private readonly string _tempFolder;
        private readonly ILogProvider _logger;
        private readonly CancellationToken _cancellation;
        
        private readonly OffsiteRestoreParameters _offsiteRestoreParameters;
        private readonly BackupLocation _sblLocation;

        /// <summary>
        /// Both wrappers stay null until first needed and are reset to null by `Dispose`, so null
        /// means "not started or already released".
        /// </summary>
        private IComponentWrapper<ISession> _entitySessionWrapper;
        private IComponentWrapper<IStoreRestoreSession> _restoreSessionWrapper;

        /// <summary>
        /// Filled by `GetRestoreData` as an array copy of the restore file list.
        /// </summary>
        public BackupFile[] RestoreFiles { get; private set; }
        /// <summary>
        /// Handed to `EndRestoreSession` when the instance is disposed; it starts as
        /// `OperationStarted`.
        /// </summary>
        private GroundLayerOperationStatus operationStatus = GroundLayerOperationStatus.OperationStarted;

        /// <summary>
        /// Set on the first `Dispose` and never cleared; it blocks new sessions and silences
        /// `SignalError` from then on.
        /// </summary>
        private bool disposing;

        /// <summary>
        /// No store session is opened here; sessions are created on demand by `GetRestoreData` and
        /// the `RestoreSession` property.
        /// </summary>
        public SblAosRestoreLogic(JobClass job, IOffsiteServerProviderFactory providerFactory, BaseProgressObject progressObject, Action<BaseProgressObject> setProgressObject, string tempFolder, ILogProvider logger, CancellationToken cancellation)
        {
            _inception = SblStoreHelper.GetInception();

            _job = job;
            // `Guid.Parse` throws `FormatException` if the job ID is not a GUID, so construction
            // fails before any other field is used.
            _jobId = Guid.Parse( _job.ID );

            _progressObject = progressObject;
            _setProgressObject = setProgressObject;
            _providerFactory = providerFactory;
            // The directory is only created later, by `GetRestoreData`.
            _tempFolder = Path.Combine( tempFolder, TempSubFolder );
            _logger = logger;
            _cancellation = cancellation;

            _offsiteRestoreParameters = (OffsiteRestoreParameters)job.OperationParameters;
            if ( _offsiteRestoreParameters == null )
            {
                throw new NullReferenceException( "Job.OperationParameters is null or has an incorrect type" );
            }
            // Mapped once so that both the realm and entity session descriptors use the same store
            // location.
            _sblLocation = BackupLocationMapper.ToSblBackupLocation( Location );
        }

        public Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation Location
        {
            get
            {
                return _offsiteRestoreParameters.RestoreFromLocation;
            }
        }

        /// <summary>
        /// The caller owns the returned wrapper; `GetRestoreData` disposes it with `using` once the
        /// history query is done.
        /// </summary>
        private IComponentWrapper<ISession> CreateRealmManagmentSession()
        {
            if ( disposing )
            {
                throw new ObjectDisposedException( TempSubFolder );
            }
            var descriptor = new RealmSessionOperationDescriptor( _jobId, _job.StoreAuthToken, _job.OperationTimeUtc, SessionType.RealmManagement, _sblLocation, _offsiteRestoreParameters.RealmId, _job.Entity.EntityType, "VMB9", null, true, true, null );
            return _inception.StartRealmManagementSession( descriptor, _cancellation );
        }

        private void CreateTempFolder()
        {
            // `Directory.CreateDirectory` does nothing if the folder already exists, so repeated
            // calls are harmless.
            Directory.CreateDirectory( _tempFolder );
        }

        /// <summary>
        /// The realm session must stay open for the whole query, which is why the query operation
        /// is nested inside its `using` block. If the history entry is not a `BackupHistory`,
        /// neither the history nor the file list is assigned here.
        /// </summary>
        public RestoreData GetRestoreData()
        {
            // Create the temp folder where we will store the mapping files
            CreateTempFolder();

            var entityHistoryManagerFactory = new EntityHistoryManagerFactory( _providerFactory, null, _logger );
            Tracer.Info( "Getting entity history manager", this );
            var entityHistoryManager = entityHistoryManagerFactory.GetEntityHistoryManager( _job, null ); // no run history record is available and none will be created

            using(CreateRealmManagmentSession())
            {
                using ( var storeQueryOperationWrapper = _inception.CreateStoreQueryOperation() )
                {
                    var queryOperation = storeQueryOperationWrapper.Component;

                    Tracer.Info( "Preparing backup data", this );
                    entityHistoryManager.PrepareBackupData( queryOperation, _job.Entity, false, _tempFolder, _cancellation );

                    var restoreData = new RestoreData();
                    Tracer.Info( "Getting history entry", this );
                    // Picks the history entry matching the requested version time, comparing by
                    // operation-based timestamps.
                    var historyEntry = entityHistoryManager.GetHistoryEntry( _offsiteRestoreParameters.VersionTime, Lannoto.Contracts.Data.DataTransfer.TimestampType.OperationBased, true );
                    Tracer.Info( $"Got {historyEntry.GetType().Name}", historyEntry, this );

                    if ( historyEntry is BackupHistory backupHistory )
                    {

                        restoreData.BackupHistory = backupHistory;

                        // A null `PreviousTimestamp` passes; any value whose `Kind` is `Local` or
                        // `Unspecified` aborts the restore instead of being converted.
                        if ( backupHistory.Files.Any( file => file.PreviousTimestamp.HasValue && file.PreviousTimestamp.Value.Kind != DateTimeKind.Utc ) )
                        {
                            throw new InvalidOperationException( "Backup history has a File with non-UTC PreviousTimestamp" );
                        }

                        if ( backupHistory.EndTime.Kind != DateTimeKind.Utc )
                        {
                            throw new InvalidOperationException( "Backup history EndTime is non-UTC" );
                        }

                        Tracer.Info( "Getting restore file list", this );
                        restoreData.RestoreFileList = entityHistoryManager.GetRestoreFileList( backupHistory ).ToList();
                        // Each file needs UTC `VersionTimestamp` and `OperationTimestamp`, plus a
                        // UTC `PreviousTimestamp` when one is present.
                        if ( restoreData.RestoreFileList.Any( file => ( ( file.PreviousTimestamp.HasValue && file.PreviousTimestamp.Value.Kind != DateTimeKind.Utc ) ) || file.VersionTimestamp.Kind != DateTimeKind.Utc || file.OperationTimestamp.Kind != DateTimeKind.Utc ) )
                        {
                            throw new InvalidOperationException( "Backup history has a RestoreFile with non-UTC timestamp" );
                        }
                    }

                    Tracer.Info( "Got restore data", this );
                    RestoreFiles = restoreData.RestoreFileList.ToArray();
                    return restoreData;
                }
            }
        }

        /// <summary>
        /// The first call here opens the entity and restore sessions through `RestoreSession`. The
        /// file is buffered fully in memory before being returned.
        /// </summary>
        public byte[] GetEntityConfig( string cfgId )
        {
            Tracer.Info( "Getting entity config: " + cfgId, this );
            using(var encryptionStream = new MemoryStream())
            {
                RestoreSession.TransferVmConfigFile( encryptionStream, cfgId, null, true );

                return encryptionStream.ToArray();
            }
        }

        /// <summary>
        /// Idempotent while a session exists. After `Dispose` the wrapper is null again, so the
        /// `disposing` check below throws instead of reopening.
        /// </summary>
        private void StartEntitySession()
        {
            if ( _entitySessionWrapper != null )
            {
                return;
            }
            if ( disposing )
            {
                throw new ObjectDisposedException( TempSubFolder );
            }

            var descriptor = new EntitySessionOperationDescriptor( _jobId, _job.StoreAuthToken, _job.OperationTimeUtc, _sblLocation, _offsiteRestoreParameters.RealmId, _job.Entity, "VMB9", SessionType.EntityBackup /* this is intentional */, null, true, true, null );

            _entitySessionWrapper = _inception.StartEntitySession( descriptor, _cancellation );
        }

        /// <summary>
        /// Order matters: the entity session is started first, then the restore session is created
        /// and started on top of it. If `StartRestoreSession` throws, the new wrapper is disposed
        /// and the field stays null, so the next access tries again.
        /// </summary>
        private IStoreRestoreSession RestoreSession
        {
            get
            {
                if ( _restoreSessionWrapper == null )
                {
                    StartEntitySession();

                    var descriptor = new RestoreOperationDescriptor( _jobId, _job.StoreAuthToken, _job.OperationTimeUtc, _job.Entity, _offsiteRestoreParameters.VersionTime, true, null );

                    var restoreSessionWrapper = _inception.CreateStoreRestoreSession( descriptor );
                    try
                    {
                        restoreSessionWrapper.Component.StartRestoreSession();
                    }
                    catch
                    {
                        restoreSessionWrapper.Dispose();

                        throw;
                    }

                    _restoreSessionWrapper = restoreSessionWrapper;
                }
                return _restoreSessionWrapper.Component;
            }
        }

        /// <summary>
        /// Once disposal has begun nothing is reported. Otherwise the fault is raised to `Progress`
        /// subscribers and then applied to the local progress object through `ServerProgress`.
        /// </summary>
        private void SignalError( Exception ex )
        {
            if ( disposing ) return;

            var fault = ExceptionHelpers.BuildExceptionForClient( ex );

            try
            {
                Progress?.Invoke( this, SecondaryProgressEventArgs.CreateError( SecondaryProgressEventArgs.OperationType.Restore, fault ) );
            }
            catch(ObjectDisposedException)
            {
                // ignore this exception as it must be the result of a race between SignalError and disposal
            }
            catch(Exception e)
            {
                // A failing subscriber is only logged, so the error still reaches `ServerProgress`
                // below.
                Tracer.Warn( "Failed to propagate error over progress", e, this );
            }

            ServerProgress( SecondaryProgressEventArgs.CreateError( SecondaryProgressEventArgs.OperationType.Restore, fault ) );
        }

        /// <summary>
        /// Returns `default` so the caller can dispose and null a field in one assignment, as in
        /// `Dispose` below.
        /// </summary>
        private static concreteDisposable Dispose<concreteDisposable>( ref concreteDisposable disposable )
            where concreteDisposable : IDisposable
        {
            disposable?.Dispose();
            return default;
        }

        /// <summary>
        /// Safe to call repeatedly: on later calls both wrappers are already null, so only the
        /// trace line runs. The restore session is ended with the current status before its wrapper
        /// is released, and then the entity session is released.
        /// </summary>
        public void Dispose()
        {
            Tracer.Debug( disposing ? "Disposing again" : "Disposing", this );
            disposing = true;
            if ( _restoreSessionWrapper != null )
            {
                _restoreSessionWrapper.Component.EndRestoreSession( operationStatus );
            }
            _restoreSessionWrapper = Dispose( ref _restoreSessionWrapper );
            _entitySessionWrapper = Dispose( ref _entitySessionWrapper );
        }

        /// <summary>
        /// Raised once per `RequestBlock` call with either the block data or the shared end marker.
        /// </summary>
        public event EventHandler<BlockTransferRestore> BlockReceived;

        public event EventHandler<SecondaryProgressEventArgs> Progress;

        /// <summary>
        /// The whole mapping is encoded into memory first, so its size can be logged from
        /// `Position` before the buffer is rewound and copied to the caller's stream. Failures
        /// other than a disposed destination are logged, reported through `SignalError` and
        /// rethrown.
        /// </summary>
        public void DownloadMappingData( Stream stream )
        {
            try
            {
                var mappingDatabase = RestoreSession.GetBackupVersionMappingFile();
                using ( var encodedMappingStream = new MemoryStream() )
                {
                    using ( var encodedMappingStreamWriter = new BinaryWriter( encodedMappingStream, Encoding.UTF8, leaveOpen: true ) )
                    {
                        new Encoder().EncodeMapping( mappingDatabase, encodedMappingStreamWriter );

                        Tracer.Info( $"Transferring mapping data: {encodedMappingStream.Position} bytes", this );

                        encodedMappingStream.Position = 0;
                        try
                        {
                            encodedMappingStream.CopyTo( stream );
                            stream.Flush();
                            Tracer.Info( "Transferred mapping data", this );
                        }
                        catch ( ObjectDisposedException )
                        {
                            // ignore it, as expected it
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Tracer.Error( "Failed to transfer mapping data", e, this );
                SignalError( e );
                throw;
            }
        }

        /// <summary>
        /// Shared by all instances and sent for the end-of-transfer request. Its `FileId` and
        /// `FileOffset` of -1 echo the request sentinel, and its `PlaintextLength` is 0.
        /// </summary>
        static readonly BlockTransferRestore LastRequestBlock = new BlockTransferRestore
        {
            PlaintextLength = 0,
            FileOffset = -1,
            FileId = -1,
        };

        /// <summary>
        /// `PlaintextLength` in the reply encodes the result: 0 for a blank block, -1 when no
        /// payload could be populated, otherwise the real length together with checksums, IV and
        /// payload. For example, `RequestBlock(3, 4096)` on a blank block sends `FileId` 3,
        /// `FileOffset` 4096 and `PlaintextLength` 0.
        /// </summary>
        public void RequestBlock( int sourceFileId, long sourceFileOffset )
        {
            try
            {
                BlockTransferRestore blockInfo;
                // Only the exact pair (-1, -1) ends the transfer; a request such as (-1, 0) still
                // goes to `ReadBlock`. This branch never touches the restore session.
                if ( sourceFileId == -1 && sourceFileOffset == -1 ) // last block request
                {
                    blockInfo = LastRequestBlock;
                }
                else
                {
                    var restoreSession = RestoreSession;
                    var block = restoreSession.GetBackupVersionMappingFile().ReadBlock( sourceFileId, sourceFileOffset, true );

                    blockInfo = new BlockTransferRestore();
                    // if we have a blank block, send PlaintextLength = 0 back to the client
                    if ( block.IsBlank )
                    {
                        blockInfo.PlaintextLength = 0;
                        // else, attempt to read the block
                    }
                    else
                    {
                        // Fills `block.Payload`; a payload that is still null afterwards is
                        // reported as length -1.
                        restoreSession.PopulateBlockPayload( block );
                        if ( block.Payload == null )
                        {
                            blockInfo.PlaintextLength = -1;
                        }
                        else
                        {
                            blockInfo.PlaintextChecksum = block.SharedBlock.PlaintextChecksum;
                            blockInfo.TreatedChecksum = block.TreatedChecksum;
                            blockInfo.CompressedChecksum = block.CompressedChecksum;
                            blockInfo.PlaintextLength = block.PlaintextLength;
                            blockInfo.TreatedLength = block.TreatedLength;
                            blockInfo.EncryptionIV = block.EncryptionIV;
                            blockInfo.Payload = block.Payload;
                        }
                    }

                    blockInfo.FileOffset = sourceFileOffset;
                    blockInfo.FileId = sourceFileId;
                }
                BlockReceived?.Invoke( this, blockInfo );
            }
            catch(ObjectDisposedException)
            {
                // A disposed session is rethrown without `SignalError`, which would do nothing
                // once `disposing` is set.
                throw;
            }
            catch(Exception e)
            {
                SignalError( e );
                throw;
            }
        }

        /// <summary>
        /// Maps store progress onto the shared progress object in three cases. No progress
        /// available gives PREPARING with abort disabled. Processed equal to total gives COMPLETING
        /// with a marquee; this also covers 0 of 0. Otherwise the counts are copied.
        /// </summary>
        public void ServerProgress( SecondaryProgressEventArgs progress )
        {
            try
            {
                if ( !progress.IsProgressAvailable )
                {
                    _progressObject.AllowAbort = false;
                    _progressObject.CurrentSubOperationCode = "PREPARING";
                }
                else if ( progress.ProcessedUnits == progress.TotalUnits )
                {
                    _progressObject.CurrentSubOperationCode = "COMPLETING";
                    _progressObject.ShowMarquee = true;
                }
                else
                {
                    // Only the first counted update switches to TRANSFERRINGDATA. For example, 0
                    // of 500 with `Total` still 0 sets it, and a later 250 of 500 skips this block
                    // because `Total` is already 500.
                    if ( _progressObject.Total == 0 )
                    {
                        _progressObject.AllowAbort = false;
                        _progressObject.ShowMarquee = false;
                        _progressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                    }

                    _progressObject.Current = progress.ProcessedUnits;
                    _progressObject.Total = progress.TotalUnits;
                }

                _setProgressObject( _progressObject );
            }
            catch ( Exception e )
            {
                // Errors are swallowed, so progress reporting never fails the transfer or
                // `SignalError`.
                Tracer.Warn( "Ignoring error when setting progress: [" + e.GetType().FullName + "] " + e.Message, this );
            }
        }

        /// <summary>
        /// Does exactly what `End` does; no separate cancellation is signalled here.
        /// </summary>
        public void Abort()
        {
            Tracer.Info( "Aborting", this );
            End();
        }

        public void End()
        {
            Tracer.Info( "Ending", this );
            Dispose();
        }
    }
}
