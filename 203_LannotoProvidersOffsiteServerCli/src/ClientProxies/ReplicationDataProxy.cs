/*
 * Client for the replication data channel: it sends VM block data, uploads and downloads mapping
 * files in chunks, and pings the service. It works through a connection helper built once from the
 * ReplicationDataConnectionDetails given at construction. Each method opens a connection whose
 * callback makes one IReplicationDataService call and keeps the reply in a captured local, then
 * checks it with ThrowIfError. Failures are never translated. TransferVmData rethrows without
 * tracing, and every other method traces and then rethrows the original exception.
 */
using System;
using System.Reflection;

using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    /// <summary>
    /// Unlike ReplicationControlProxy, it takes connection details once at construction instead of
    /// on every call, so each method needs only the session identifiers and payload.
    /// </summary>
    public class ReplicationDataProxy : IDisposable
    {
        /// <summary>
        /// Set only in the constructor and owned by this instance; Dispose releases it.
        /// </summary>
        readonly OffsiteServerReplicationDataProxyHelper<IReplicationDataService> offsiteServerProxy;
        private ILogProvider logProvider;

        public ReplicationDataProxy(ReplicationDataConnectionDetails connectionDetails, ILogProvider logProvider)
        {
            // A null logger is replaced with a BlankLogProvider, so the Trace calls in the catch
            // blocks can run without a null check.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.offsiteServerProxy = new OffsiteServerReplicationDataProxyHelper<IReplicationDataService>(connectionDetails);
        }

        public BaseResponse TransferVmData(string sessionId, Guid replicationSessionId, ulong fileId, ReplicationBlockDetails[] fileBlocks)
        {
            BaseResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.TransferVmData(sessionId, replicationSessionId, fileId, fileBlocks); });
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace; unlike the other methods, nothing
                // is traced when a block transfer fails.
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        public ReplicationStartMappingTransferResponse StartMappingFileUpload(string sessionId, Guid replicationSessionId, long totalFileSize, uint crc)
        {
            ReplicationStartMappingTransferResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.StartMappingFileUpload(sessionId, replicationSessionId, totalFileSize, crc); });
            }
            catch (Exception e)
            {
                // The trace records the failure, and the same exception object is then rethrown,
                // so callers see the service or transport exception itself.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not upload Mapping file", e);
                throw;
            }

            // This check sits after the try block, so an error it raises skips the trace above;
            // every method below follows the same order.
            response.ThrowIfError();

            return response;
        }

        public ReplicationGetLatestMappingPathResponse GetLatestMappingPath(string sessionId, Guid replicationSessionId)
        {
            ReplicationGetLatestMappingPathResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                (IReplicationDataService serviceProxy) => { response = serviceProxy.GetLatestMappingPath(sessionId, replicationSessionId); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not get latest Mapping file path", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        public BaseResponse UploadMappingFileChunk(string sessionId, Guid replicationSessionId, UploadMappingFileChunkDetails chunkDetails)
        {
            BaseResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.UploadMappingFileChunk(sessionId, replicationSessionId, chunkDetails); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not upload Mapping file chunk", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        public ReplicationStartDownloadMappingResponse StartMappingFileDownload(string sessionId, Guid replicationSessionId, string mappingPath, uint mappingCrc)
        {
            ReplicationStartDownloadMappingResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.StartMappingFileDownload(sessionId, replicationSessionId, mappingPath, mappingCrc); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not start Mapping file download", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        /// <summary>
        /// Chunk calls are keyed by fileTransferId rather than the replication session id; offset
        /// is a long while length is an int, so one request can ask for at most int.MaxValue bytes.
        /// </summary>
        public ReplicationDownloadMappingFileChunkResponse DownloadMappingFileChunk(string sessionId, Guid fileTransferId, long offset, int length)
        {
            ReplicationDownloadMappingFileChunkResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.DownloadMappingFileChunk(sessionId, fileTransferId, offset, length); });
            }
            catch (Exception e)
            {
                // The trace includes offset and length so the failing chunk can be located in the
                // log.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Could not download Mapping file chunk at offset {offset} lengt {length}", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        /// <summary>
        /// Takes the same fileTransferId as DownloadMappingFileChunk, closing the download it
        /// identifies.
        /// </summary>
        public BaseResponse EndDownloadMappingFile(string sessionId, Guid fileTransferId)
        {
            BaseResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.EndDownloadMappingFile(sessionId, fileTransferId); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not end Mapping file download", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        public BaseResponse Ping(string sessionId)
        {
            BaseResponse response = null;
            try
            {
                offsiteServerProxy.OpenConnection(
                   (IReplicationDataService serviceProxy) => { response = serviceProxy.Ping(sessionId); });
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not ping replication data service", e);
                throw;
            }

            response.ThrowIfError();

            return response;
        }

        public void Dispose()
        {
            // Releases the helper this instance created; the null check keeps Dispose from failing
            // if the field was never set.
            if (this.offsiteServerProxy != null)
            {
                this.offsiteServerProxy.Dispose();
            }
        }
    }
}
