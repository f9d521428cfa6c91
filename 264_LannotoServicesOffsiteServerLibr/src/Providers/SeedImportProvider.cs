/*
 * Runs one manual-seed replication import: it reads a stored backup version through a restore
 * session and pushes its blocks to a replication target as the target's first version.
 * PerformSeedImport checks its arguments, then starts a session on the target and stores its id in
 * SessionId. It rolls back if the target asks for it, adds the version and streams each decrypted,
 * checksum-checked block through TransferVmData. For milestone versions it also sends a compressed
 * mapping database with its CRC. EndSession always runs afterwards and reports Complete, Failed or
 * Aborted. Abort and Dispose share the cancellation source and the disposed flag, which that
 * streaming and polling check.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Utils;
using Lannoto.Common.Backup;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Vim25Api;
using VMB = Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.Providers
{
    /// <summary>
    /// Holds the target and session id of the import in progress, so one instance serves one
    /// PerformSeedImport call at a time.
    /// </summary>
    internal class SeedImportProvider : IReplicationSeedImport, IDisposable
    {
        /// <summary>
        /// Cancelled by Abort and checked before each block transfer, during rollback polling, and
        /// when EndSession picks the status to report.
        /// </summary>
        readonly CancellationTokenSource cancelTokenSource;
        bool disposed;
        IReplicationTarget target;
        public Guid SessionId { get; private set; }

        public void Abort()
        {
            // Once disposed, the token source must not be touched, so Abort does nothing instead
            // of throwing.
            if(disposed)
            {
                return;
            }

            cancelTokenSource.Cancel();
        }

        public SeedImportProvider()
        {
            cancelTokenSource = new CancellationTokenSource();
        }

        private void TransferVmData(ulong fileId, ReplicationBlockDetails block)
        {
            if(disposed)
            {
                throw new ObjectDisposedException(nameof(SeedImportProvider));
            }

            // Each block is a cancellation point, so Abort takes effect between blocks rather than
            // in the middle of one.
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            // Sends one block per call, using the session id set by PerformSeedImport, and turns
            // an error response into an exception.
            target.TransferVmData(SessionId, fileId, new[] { block }).ThrowIfError();
        }

        public void Dispose()
        {
            if(disposed)
            {
                return;
            }

            // The flag is set before the token source is disposed, so a later Abort or transfer
            // sees it and never uses the disposed source.
            disposed = true;

            cancelTokenSource.Dispose();
        }

        /// <summary>
        /// Builds the host details needed to start a VMware session. The account is looked up by
        /// username, and its host links are searched for the requested replication host.
        /// </summary>
        public ReplicationHostDetails GetReplicationHost(
            IOffsiteServerProviderFactory providerFactory,
            string customerName,
            StartReplicationSessionDetails startReplicationSessionDetails)
        {
            using(var configUow = providerFactory.ConfigProvider.GetConfigUow(true))
            {
                var userAccountEx = configUow.UserAccounts.GetByUsername(customerName, true);
                var accountHostLink =
                    configUow.AccountHostLinks.GetByAccountId(userAccountEx.ID)
                        .Find(rephost => rephost.ReplicatonHostId.Equals(startReplicationSessionDetails.ReplicationHostId));
                var replicationHostDetails = new ReplicationHostDetails();
                // Only VMware hosts need the link, because the datastore name is taken from the
                // description of the link's backup location. A VMware host with no link fails with
                // the error code; other host types skip this.
                if(startReplicationSessionDetails.HostType == VMB.HostType.VmwHost)
                {
                    if(accountHostLink == null)
                    {
                        Tracer.Debug($"Could not retrieve account host link details of host type {startReplicationSessionDetails.HostType}");
                        throw new Exception("ALTERR_AOSSERVICE_030");
                    }
                    replicationHostDetails.DatastoreName =
                        configUow.BackupLocations.Get(accountHostLink.BackupLocationFk).Description;
                }
                // The host record is filled for every host type, whether or not a link was found.
                replicationHostDetails.Host = configUow.ReplicationHosts.Get(startReplicationSessionDetails.ReplicationHostId);
                return replicationHostDetails;
            }
        }

        public void PerformSeedImport(
            IOffsiteServerProviderFactory factory,
            IReplicationControllerOptions replicationControllerOptions,
            IReplicationTarget replicationTarget,
            string customerId,
            string customerAccountName,
            string customerDisplayName,
            VMB.BackupLocation replicationLocationDetails,
            VMB.BackupLocation sourceBackupLocationDetails,
            IStoreRestoreSession restoreSession,
            StartReplicationSessionDetails sessionDetails,
            ReplicationFileDescriptor[] descriptors,
            DateTime versionTime,
            bool isMilestone,
            bool isApplicationConsistent,
            string restoreOsExtraDetails,
            EncryptionKey decryptionKey,
            string uncompressedMappingFilePath,
            string configurationVersion,
            string aosCopyCustomerId)
        {
            var currentMethod = MethodBase.GetCurrentMethod();


            Tracer.Info("Starting Seed Import");

            if (replicationControllerOptions == null)
            {
                throw new ArgumentNullException(nameof(replicationControllerOptions));
            }

            Tracer.Info(((sessionDetails != null) ? sessionDetails.ToString() : null)
                        ?? "null session details");

            // The trace above runs before this check so that a null value is still logged.
            if (sessionDetails == null)
            {
                throw new ArgumentNullException(nameof(sessionDetails));
            }

            // Only ManualSeed is accepted; any other open mode is rejected before anything is
            // started.
            if (sessionDetails.ReplicationOpenMode != ReplicationOpenMode.ManualSeed)
            {
                throw new ArgumentOutOfRangeException($"Replication open mode {sessionDetails.ReplicationOpenMode}");
            }

            // Only Hyper-V and VMware hosts are accepted. The flag decides which StartSession
            // overload is used, how source paths are matched, and whether a VM config is sent.
            bool isVmware;
            switch (sessionDetails.HostType)
            {
                case VMB.HostType.HyperVHost:
                    isVmware = false;
                    break;
                case VMB.HostType.VmwHost:
                    isVmware = true;
                    break;
                default:
                    throw new NotSupportedException($"unsupported host type: {sessionDetails.HostType}");
            }

            Tracer.Info($"customerId: {customerId}");
            if (string.IsNullOrEmpty(customerId))
            {
                throw new ArgumentNullException(nameof(customerId));
            }

            Tracer.Info($"customerAccountName: {customerAccountName}");
            if (string.IsNullOrEmpty(customerAccountName))
            {
                throw new ArgumentNullException(nameof(customerAccountName));
            }

            Tracer.Info($"customerDisplayName: {customerDisplayName}");
            if (string.IsNullOrEmpty(customerDisplayName))
            {
                throw new ArgumentNullException(nameof(customerDisplayName));
            }

            Tracer.Info($"replicationLocationDetails: {replicationLocationDetails}");
            if (replicationLocationDetails == null)
            {
                throw new ArgumentNullException(nameof(replicationLocationDetails));
            }

            Tracer.Info($"versionTime: {versionTime}");
            // An unset version time is treated like a missing argument, and the time must be UTC.
            // This also makes the K specifier in the mapping file name print "Z".
            if (versionTime == default(DateTime))
            {
                throw new ArgumentNullException(nameof(versionTime));
            }
            if (versionTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentOutOfRangeException(nameof(versionTime));
            }

            if (restoreSession == null)
            {
                throw new ArgumentNullException(nameof(restoreSession));
            }

            if (descriptors == null)
            {
                throw new ArgumentNullException(nameof(descriptors));
            }

            Tracer.Info("ReplicationFileDescriptors", descriptors);
            // A single null descriptor rejects the whole call, because descriptors are
            // dereferenced later when paths are matched.
            foreach (var descriptor in descriptors)
            {
                if (descriptor == null)
                {
                    throw new ArgumentNullException(nameof(ReplicationFileDescriptor));
                }
            }

            if (decryptionKey == null)
            {
                throw new ArgumentNullException(nameof(decryptionKey));
            }

            // The target is stored in the field so that TransferVmData and the rollback and
            // mapping calls can reach it.
            target = replicationTarget ?? throw new ArgumentNullException(nameof(replicationTarget));
            var traceLogProvider = new TraceLogProvider(TraceContext.Current.Source, false);

            Tracer.Trace("Creating temp folder");
            // The temp folder provider is disposed only after the session-ending code in the
            // finally block below has run.
            using(factory.GetIDisposableTempFolderProvider(traceLogProvider, "", ""))
            {
                Tracer.Info("Starting replication session");
                ReplicationStartSessionResponse startSessionResponse;
                if(isVmware)
                {
                    // VMware sessions also need the host and datastore details from
                    // GetReplicationHost.
                    startSessionResponse = replicationTarget
                        .StartSession(customerId, customerAccountName, customerDisplayName,
                        GetReplicationHost(factory, customerAccountName, sessionDetails),
                        replicationLocationDetails, sessionDetails);
                }
                else
                {
                    startSessionResponse = replicationTarget
                        .StartSession(customerId, customerAccountName, customerDisplayName,
                        replicationLocationDetails, sessionDetails);
                }

                // The session is started outside the try block, so if starting fails no EndSession
                // is attempted.
                startSessionResponse.ThrowIfError();

                SessionId = startSessionResponse.ReplicationSessionId;
                Tracer.Info($"Replication session id: {SessionId}");

                // Aborted is the default. The try or catch blocks must set the real outcome before
                // the finally block reports it to EndSession.
                var clientStatus = ReplicationClientStatus.Aborted;
                string lastExceptionType = string.Empty;
                string lastExceptionMessage = string.Empty;

                try
                {
                    // A seed can only create the first version. This check sits inside the try
                    // block, so the already started session is still ended, with status Failed.
                    if(!startSessionResponse.IsFirstVersion)
                    {
                        throw new Exception(
                            "Cannot seed if replication folder has preexisting versions");
                    }

                    if(startSessionResponse.NeedsRollback)
                    {
                        Tracer.Info("Rollback is needed. Starting:");
                        // Host OS type values of 15 and above use RollbackTimeout; lower values
                        // use RollbackTimeout2012.
                        var rollbackTimeout = (int) sessionDetails.HostOperatingSystemType
                                              >= 15 ?
                                                  replicationControllerOptions.RollbackTimeout :
                                                  replicationControllerOptions.RollbackTimeout2012;

                        // The first call starts the rollback. Later calls poll it every five
                        // seconds and pass true once Abort has been requested.
                        var rollbackResponse = target.PerformRollback(SessionId, false);
                        rollbackResponse.ThrowIfError();

                        var now = DateTime.UtcNow;
                        while(rollbackResponse.RollbackInProgress && DateTime.UtcNow - now < rollbackTimeout)
                        {
                            Thread.Sleep(5000);
                            rollbackResponse = target.PerformRollback(SessionId,
                                cancelTokenSource.IsCancellationRequested);
                            rollbackResponse.ThrowIfError();
                        }

                        // If the timeout elapses while the rollback is still in progress, the
                        // import fails instead of seeding over a partial rollback.
                        if(rollbackResponse.RollbackInProgress)
                        {
                            throw new Exception("Could not complete rollback");
                        }

                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        Tracer.Info("Rollback is not needed");
                    }

                    using(var md5 = MD5.Create())
                    using(var decryption = decryptionKey.CreateAlgorithm())
                    {
                        var mappingDb = restoreSession.GetBackupVersionMappingFile();
                        // previousIv holds the array read from decryption.IV. Each block
                        // overwrites its first four bytes, and the remaining bytes stay as read
                        // here.
                        var previousIv = decryption.IV;

                        Tracer.Trace("Adding new replication version");
                        string vmConfig = null;
                        if(isVmware)
                        {
                            using(var mem = new MemoryStream())
                            {
                                // The VM config file is read into memory and deserialized. It is
                                // then serialized to JSON with type names embedded, and AddVersion
                                // carries it to the target.
                                restoreSession.TransferVmConfigFile(mem, "VMW", decryptionKey, false);
                                VirtualMachineConfigInfo config =
                                    VirtualMachineHelper.DeserializeVirtualMachineConfig(mem);
                                if(config == null)
                                {
                                    throw new Exception("Could not load vm config");
                                }

                                vmConfig = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.None,
                                    new Newtonsoft.Json.JsonSerializerSettings
                                    {
                                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
                                    });
                            }
                        }
                        // The target replies with a map from each replication path to the file id
                        // that block transfers must use.
                        var versionInfo = replicationTarget.AddVersion(SessionId, descriptors, versionTime,
                            isMilestone, isApplicationConsistent, restoreOsExtraDetails,
                            configurationVersion, vmConfig);
                        versionInfo.ThrowIfError();

                        foreach(var kvp in versionInfo.ReplicationPathMappings)
                        {
                            Tracer.Info($"Processing file {kvp.Key} \"{kvp.Value}\"");
                            var replicationPath = kvp.Key;
                            var replicationFileId = kvp.Value;

                            string sourceFilePath = null;
                            foreach(var descriptor in descriptors)
                            {
                                // Paths are matched case-insensitively against FileIdentifier.
                                // VMware uses that identifier as the source path, while Hyper-V
                                // uses the descriptor's SourceFilePath.
                                if(string.Equals(replicationPath, descriptor.FileIdentifier,
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    sourceFilePath = isVmware ? descriptor.FileIdentifier : descriptor.SourceFilePath;
                                    break;
                                }
                            }

                            if(sourceFilePath == null)
                            {
                                throw new Exception("Could not map path \"" + replicationPath + "\"");
                            }
                            // First throws if the mapping database has no file with this name,
                            // which ends the import as Failed.
                            var sourceFile = (from x in mappingDb.GetSourceFiles()
                                              where x.Filename.Equals(sourceFilePath, StringComparison.OrdinalIgnoreCase)
                                              select x).First();
                            foreach(var block in mappingDb.ReadAllWithLength(sourceFile.Id, sourceFile.Size))
                            {
                                // Blank blocks are sent with only their offset and length and a
                                // null payload. No payload is fetched, decrypted or checksummed
                                // for them.
                                if(block.IsBlank)
                                {
                                    TransferVmData(replicationFileId, new ReplicationBlockDetails(block.OffsetInSource, block.PlaintextLength, null));
                                    continue;
                                }

                                restoreSession.PopulateBlockPayload(block);

                                // Only the first four bytes of the block's IV are applied. A new
                                // decryptor is created for each block, and the whole payload is
                                // decrypted at once.
                                Buffer.BlockCopy(block.EncryptionIV, 0, previousIv, 0, 4); //update the IV to the block level
                                using(var transformer = decryption.CreateDecryptor(decryption.Key, previousIv))
                                {
                                    block.Payload =
                                        transformer.TransformFinalBlock(block.Payload, 0, block.Payload.Length);
                                }

                                var actualChecksum = md5.ComputeHash(block.Payload);
                                // All 16 MD5 bytes of the decrypted payload must equal the block's
                                // CompressedChecksum. Any mismatch stops the import before the
                                // block is sent.
                                for(var i = 15;
                                    i >= 0;
                                    i--)
                                {
                                    if(actualChecksum[i] != block.CompressedChecksum[i])
                                    {
                                        throw new Exception("Corrupted block detected");
                                    }
                                }

                                TransferVmData(replicationFileId, new ReplicationBlockDetails(block.OffsetInSource, block.PlaintextLength, block.Payload));
                            }
                        }
                    }

                    // Only milestone versions send the mapping database. It is compressed next to
                    // its source file, and the target gets its path and CRC32.
                    if(isMilestone)
                    {
                        var compressedMapFile = CompressMappingDatabase(uncompressedMappingFilePath, versionTime);
                        Tracer.Info("Compressed mapping db path: " + compressedMapFile);
                        // The CRC starts at uint.MaxValue and is chained through each 2 MiB chunk.
                        // For example, a 5 MiB file is read as 2, 2 and 1 MiB chunks.
                        var crc = uint.MaxValue;
                        const int bufferSize = 2 * 1024 * 1024;
                        using(
                            var inputStream = new CompatibleFileStream(compressedMapFile, FileMode.Open,
                                FileAccess.Read, FileShare.Read))
                        {
                            var buffer = new byte[bufferSize];
                            var bytesLeft = inputStream.Length;
                            while(bytesLeft > 0)
                            {
                                var numBytesToRead = (int) Math.Min(inputStream.Length, buffer.Length);
                                // Read may return fewer bytes than requested. Only the bytes
                                // actually read are added to the CRC and subtracted from
                                // bytesLeft, and a zero read ends with an error.
                                if((numBytesToRead = inputStream.Read(buffer, 0, numBytesToRead)) == 0)
                                {
                                    throw new Exception("Unexpected EOF while checking mapping CRC");
                                }
                                crc = CRC32Builder.ComputeChecksum(buffer, 0, numBytesToRead, crc);
                                bytesLeft -= numBytesToRead;
                            }
                        }

                        Tracer.Info($"Calculated CRC: {crc:X8}. Sending path to replication service");
                        target.SetMappingPath(SessionId, compressedMapFile, crc).ThrowIfError();
                        Tracer.Info("Replication service notified of mapping path");
                    }
                    else
                    {
                        Tracer.Info("This was not a milestone version. No need to upload mapping file");
                    }

                    Tracer.Info("Add version process is complete. Proceeding to EndSession");
                    clientStatus = ReplicationClientStatus.Complete;
                }
                catch(OperationCanceledException e) when(e.CancellationToken == cancelTokenSource.Token)
                {
                    Tracer.Error("Operation was aborted by the client");
                    clientStatus = ReplicationClientStatus.Aborted;
                    lastExceptionMessage = string.Empty;
                    lastExceptionType = string.Empty;
                    throw;
                }
                catch(Exception ex)
                {
                    Tracer.Error("An error occurred while performing seed import", ex);
                    // The status, exception message and assembly-qualified exception type are kept
                    // so that EndSession can report them. The exception is then rethrown.
                    clientStatus = ReplicationClientStatus.Failed;
                    lastExceptionMessage = ex.Message;
                    lastExceptionType = ex.GetType().AssemblyQualifiedName;
                    throw;
                }
                finally
                {
                    var now = DateTime.UtcNow;
                    Tracer.Info($"Starting EndSession at {now} with clientStatus: {clientStatus}");
                    var isSessionEnded = true;
                    var isSessionEndResolved = false;
                    // The timeout is chosen from the host OS type with the same cutoff of 15 that
                    // the rollback timeout uses.
                    var sessionEndTimeout = (int) sessionDetails.HostOperatingSystemType
                                            >= 15 ?
                                                replicationControllerOptions.EndSessionTimeout :
                                                replicationControllerOptions.EndSessionTimeout2012;
                    Tracer.Info("Calculated Session End wait Time " + StringUtilities.FormatTimeSpanAsHumanReadable(sessionEndTimeout));
                    // EndSession is polled until it reports the session ended or the timeout
                    // passes. If cancellation was requested, Aborted is reported no matter what
                    // the try block set.
                    while(DateTime.UtcNow - now < sessionEndTimeout && !isSessionEndResolved)
                    {
                        var endSessionResponse = replicationTarget.EndSession(SessionId,
                            cancelTokenSource.Token.IsCancellationRequested
                                ? ReplicationClientStatus.Aborted
                                : clientStatus, lastExceptionType, lastExceptionMessage);

                        try
                        {
                            // An exception thrown inside this finally block replaces any exception
                            // already propagating from the try or catch blocks.
                            endSessionResponse.ThrowIfError();
                        }
                        catch(Exception e)
                        {
                            Tracer.Error("EndSession threw an error: ", e);
                            isSessionEnded = false;
                            throw;
                        }

                        // While the target says the session has not ended yet, the loop waits five
                        // seconds and asks again with the same status.
                        if(!endSessionResponse.IsSessionEnded)
                        {
                            //Do backoff in 5 seconds
                            Thread.Sleep(5000);
                            continue;
                        }

                        // Reaching this line means the target reported the session ended, so the
                        // timeout exception below is not raised.
                        isSessionEnded = false;

                        switch(endSessionResponse.Status)
                        {
                            case ReplicationSessionStatus.Success:
                                Tracer.Info("Session ended successfully");
                                isSessionEndResolved = true;
                                break;
                            case ReplicationSessionStatus.Failed:
                                Tracer.Info("Session was aborted");
                                isSessionEndResolved = true;
                                // If the target reports Failed while the client did not fail (for
                                // example, the client reported Complete), this throws a
                                // cancellation. When the client itself failed, the original
                                // exception continues instead.
                                if (clientStatus != ReplicationClientStatus.Failed)
                                {
                                    throw new OperationCanceledException("session was aborted");
                                }
                                break;
                            default:
                                throw new NotSupportedException("End status received: " + endSessionResponse.Status);
                        }
                    }

                    // Still true only if the loop ran out of time without any response reporting
                    // the session ended.
                    if(isSessionEnded)
                    {
                        throw new Exception("Replication EndSession timed out");
                    }
                }
            }
        }


        /// <summary>
        /// The compressed file is written beside the source and named with the version time. For a
        /// UTC time, the name has the form MapyyyyMMddTHHmmssZ.altdb.altc.
        /// </summary>
        private string CompressMappingDatabase(string sourceFile, DateTime timeStamp)
        {
            var destFile = Paths.Combine(Paths.GetDirectoryName(sourceFile),
                string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timeStamp));
            Tracer.Info("Compressing mapping file for replication");
            ChannelExpress.Compress(sourceFile, destFile,
                Store.Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism,
                Lannoto.Common.Compression.CompressionAlgorithm.Default,
                null, new Telemetry());

            return destFile;
        }
    }
}
