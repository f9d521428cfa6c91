/*
 * Exposes block-level file transfer as a WCF service by forwarding each download or upload call,
 * keyed by session and file identifiers, to the job manager obtained from the injected provider
 * factory. Any exception thrown along the way is caught and returned to the caller as a failed
 * transfer result rather than a fault.
 */
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using System;
using System.ServiceModel;

namespace Lannoto.Services.OffsiteServer.Library
{
    /// <summary>
    /// One service instance handles every call, and calls may run at the same time, so the shared
    /// factory and its job manager are reached concurrently from several threads.
    /// </summary>
    [ServiceBehavior(
       InstanceContextMode = InstanceContextMode.Single,
       UseSynchronizationContext = false,
       ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class BlockTransferService : IBlockTransferService
    {
        #region Fields

        private readonly IOffsiteServerProviderFactory providerFactory;

        #endregion

        #region Constructors

        public BlockTransferService(IOffsiteServerProviderFactory providerFactory)
        {
            this.providerFactory = providerFactory;
        }

        #endregion

        #region IBlockTransferService members

        public virtual BlockDownloadResponse DownloadNextBlock(string sessionId, string fileId)
        {
            try
            {
                // The job manager is read from the factory on each call rather than cached in a
                // field.
                return providerFactory.JobManager.DownloadNextBlock(sessionId, fileId);
            }
            catch (Exception)
            {
                // The failure response echoes the requested file id so the caller can match it,
                // carries no data, and discards the exception itself.
                return new BlockDownloadResponse
                {
                    FileId = fileId,
                    Result = BlockTransferResult.Failed,
                    Data = null
                };
            }
        }

        public virtual BlockTransferResult UploadNextBlock(string sessionId, string fileId, byte[] data, int sequenceNumber, long offset)
        {
            try
            {
                return providerFactory.JobManager.UploadNextBlock(sessionId, fileId, data, sequenceNumber, offset);
            }
            catch (Exception)
            {
                // Upload failures are likewise reported only as a Failed result, without exception
                // details.
                return BlockTransferResult.Failed;
            }
        }

        #endregion
    }
}
