using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.ServiceModel;

namespace Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Replication
{
    /// <summary>
    /// Replication target data service
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ReplicationDataService : IReplicationDataService
    {
        private static TimeSpan logTimeExceeded = TimeSpan.FromMinutes(10);
        private readonly IReplicationTargetFileTransferManager replicationTargetFileUploader;
        private readonly IReplicationTarget replicationTarget;
        private readonly Action<string> authorizeCheck;
        private readonly ILogProvider logProvider;
        private readonly ConcurrentDictionary<Guid, string> latestMappingPaths = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationDataService"/> class.
        /// </summary>
        /// <param name="replicationTarget">Target which implements storage</param>
        /// <param name="replicationTargetFileUploader">Target file uploader</param>
        /// <param name="authorizeCheck">Authorize check to be called when accessing the service</param>
        /// <param name="logger">Logger</param>
        public ReplicationDataService(IReplicationTarget replicationTarget, IReplicationTargetFileTransferManager replicationTargetFileUploader,
            Action<string> authorizeCheck, ILogProvider logger)
        {
            if (replicationTarget == null)
            {
                throw new ArgumentNullException("replicationTarget");
            }

            if (authorizeCheck == null)
            {
                throw new ArgumentNullException("authorizeCheck");
            }

            if (replicationTargetFileUploader == null)
            {
                throw new ArgumentNullException("replicationTargetFileUploader");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            this.replicationTarget = replicationTarget;
            this.replicationTargetFileUploader = replicationTargetFileUploader;
            this.authorizeCheck = authorizeCheck;
            this.logProvider = logger;
        }

        /// <summary>
        /// Transfers the VM data.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="replicationSessionId">The replication session id.</param>
        /// <param name="fileId">File ID where block from.</param>
        /// <param name="fileBlocks">File blocks </param>
        /// <returns>
        /// Response status
        /// </returns>
        public BaseResponse TransferVmData(string sessionId, Guid replicationSessionId, ulong fileId, ReplicationBlockDetails[] fileBlocks)
        {
            DateTime startUtc = DateTime.UtcNow;
            try
            {
                this.authorizeCheck(sessionId);

                BaseResponse response = this.replicationTarget.TransferVmData(replicationSessionId, fileId, fileBlocks);
                response.ThrowIfError();
                return response;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not transfer vm data: SessionId: {0}, ReplicationSessionId {1}, FileId: {2}", sessionId, replicationSessionId, fileId), ex);
                return new BaseResponse()
                {
                    ErrorCode = ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex.Message : "ALTERR_REPLICATIONSERVICE_001",
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                TimeSpan timeElapsed = DateTime.UtcNow - startUtc;
                if (timeElapsed > logTimeExceeded)
                {
                    this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "TransferVmData took longer " + timeElapsed.FormatTimeSpanAsHumanReadable() + " to process");
                }
            }
        }

        /// <summary>
        /// Starts the mapping file upload.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="replicationSessionId">The replication session ID.</param>
        /// <param name="totalFileSize">Total size of the file to be uploaded.</param>
        /// <param name="crc">CRC of the file.</param>
        /// <returns>
        /// Status for file transfer use to transfer data
        /// </returns>
        public ReplicationStartMappingTransferResponse StartMappingFileUpload(string sessionId, Guid replicationSessionId, long totalFileSize, uint crc)
        {
            try
            {
                this.authorizeCheck(sessionId);
                Guid fileTransferId = this.replicationTargetFileUploader.CreateFileTransferSession(sessionId, crc, totalFileSize, null);

                return new ReplicationStartMappingTransferResponse(fileTransferId);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not start mapping file upload file: SessionId: {0}, ReplicationSessionId {1}", sessionId, replicationSessionId), ex);
                return new ReplicationStartMappingTransferResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_003"));
            }
        }

        /// <summary>
        /// Uploads the mapping file chunk.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="replicationSessionId">The replication session ID.</param>
        /// <param name="mappingChunkDetails">The mapping chunk details.</param>
        /// <returns>
        /// Response status
        /// </returns>
        public BaseResponse UploadMappingFileChunk(string sessionId, Guid replicationSessionId, UploadMappingFileChunkDetails mappingChunkDetails)
        {
            try
            {
                this.authorizeCheck(sessionId);
                if (this.replicationTargetFileUploader.SaveData(mappingChunkDetails.FileTransferId, mappingChunkDetails.BlockDetails))
                {
                    Tuple<string, uint> targetFile = this.replicationTargetFileUploader.UploadedFileDetails(mappingChunkDetails.FileTransferId);

                    var setMappingResult = this.replicationTarget.SetMappingPath(replicationSessionId, targetFile.Item1, targetFile.Item2);
                    setMappingResult.ThrowIfError();
                    return setMappingResult;
                }
                else
                {
                    return new BaseResponse();
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not start mapping file upload file: SessionId: {0}, ReplicationSessionId {1}", sessionId, replicationSessionId), ex);
                return new BaseResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_004"));
            }
        }

        /// <summary>
        /// Gets the latest mapping path.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="replicationSessionId">The replication session id.</param>
        /// <returns>
        /// Latest mapping path
        /// </returns>
        public ReplicationGetLatestMappingPathResponse GetLatestMappingPath(string sessionId, Guid replicationSessionId)
        {
            try
            {
                this.authorizeCheck(sessionId);
                ReplicationGetLatestMappingPathResponse response = this.replicationTarget.GetLatestMappingPath(replicationSessionId);
                if (response.MappingPath != null)
                {
                    this.latestMappingPaths[replicationSessionId] = response.MappingPath;
                }

                return response;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not start mapping file download: SessionId: {0}, ReplicationSessionId {1}", sessionId, replicationSessionId), ex);
                return new ReplicationGetLatestMappingPathResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_005"));
            }
        }

        /// <summary>
        /// Starts the mapping file download.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="replicationSessionId">The replication session ID.</param>
        /// <param name="mappingPath">The mapping file path; it must lie in the folder of the mapping path that GetLatestMappingPath last gave for this replication session.</param>
        /// <param name="mappingCrc">CRC of the mapping file.</param>
        /// <returns>
        /// Response details
        /// </returns>
        public ReplicationStartDownloadMappingResponse StartMappingFileDownload(string sessionId, Guid replicationSessionId, string mappingPath, uint mappingCrc)
        {
            try
            {
                this.authorizeCheck(sessionId);
                if (mappingPath == null)
                {
                    throw new ArgumentNullException("mappingPath");
                }

                // Only a file in the session's mapping folder is served, compared as full paths
                // with a trailing separator so that ".." or a sibling folder does not pass.
                string latestMappingPath;
                if (!this.latestMappingPaths.TryGetValue(replicationSessionId, out latestMappingPath)
                    || !Path.GetFullPath(mappingPath).StartsWith(
                        Path.GetDirectoryName(Path.GetFullPath(latestMappingPath)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("the mapping path is outside the session's mapping folder", "mappingPath");
                }

                long sizeOfMappingFile = Lannoto.Base.IO.FileOp.GetFileSize(mappingPath, true);
                Guid fileTransferId = this.replicationTargetFileUploader.CreateFileTransferSession(sessionId, 0, sizeOfMappingFile, mappingPath);
                return new ReplicationStartDownloadMappingResponse(fileTransferId, sizeOfMappingFile, mappingCrc);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not start mapping file download: SessionId: {0}, ReplicationSessionId {1}", sessionId, replicationSessionId), ex);
                return new ReplicationStartDownloadMappingResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_005"));
            }
        }

        /// <summary>
        /// Downloads the mapping file chunk.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="fileTransferId">The file transfer ID.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <returns>
        /// Response details
        /// </returns>
        public ReplicationDownloadMappingFileChunkResponse DownloadMappingFileChunk(string sessionId, Guid fileTransferId, long offset, int length)
        {
            try
            {
                this.authorizeCheck(sessionId);
                byte[] chunkData = this.replicationTargetFileUploader.GetData(fileTransferId, offset, length);
                return new ReplicationDownloadMappingFileChunkResponse(chunkData.Length, chunkData);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not download mapping file chunk: SessionId: {0}, FileTransferId {1}, Offset {2}, Length {3}", sessionId, fileTransferId, offset, length), ex);
                return new ReplicationDownloadMappingFileChunkResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_006"));
            }
        }

        /// <summary>
        /// Ends the download mapping file.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="fileTransferId">The file transfer ID.</param>
        /// <returns>
        /// Response status
        /// </returns>
        public BaseResponse EndDownloadMappingFile(string sessionId, Guid fileTransferId)
        {
            try
            {
                this.authorizeCheck(sessionId);
                this.replicationTargetFileUploader.EndFileSession(sessionId, false);
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not end download mapping file: SessionId: {0}, FileTransferId {1}", sessionId, fileTransferId), ex);
                return new BaseResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_007"));
            }
        }

        /// <summary>
        /// Perform Ping
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>BaseResponse.</returns>
        public BaseResponse Ping(string sessionId)
        {
            try
            {
                this.authorizeCheck(sessionId);
                return new BaseResponse();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not end perform ping: SessionId: " + sessionId, ex);
                return new BaseResponse(ex.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? ex : new Exception("ALTERR_REPLICATIONSERVICE_008"));
            }
        }
    }
}
