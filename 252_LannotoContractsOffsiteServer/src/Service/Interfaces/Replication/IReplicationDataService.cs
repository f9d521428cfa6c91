/*
 * WCF service contract for moving replication data: VM block data and a mapping file in each
 * direction. Every operation is a plain OperationContract with no WebInvoke routing and takes a
 * string session id. Transfers tied to a replication are keyed by a replication Guid. The mapping
 * file download chunk and end calls instead use a separate fileTransferId Guid, with
 * StartMappingFileDownload returning the response type for that download.
 */
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication
{
	[ServiceContract]
	public interface IReplicationDataService
	{
		[OperationContract]
		ReplicationGetLatestMappingPathResponse GetLatestMappingPath(string sessionId, Guid replicationSessionId);

		[OperationContract]
		BaseResponse TransferVmData(string sessionId,
			Guid replicationSessionId, ulong fileId, ReplicationBlockDetails[] fileBlocks);

		/// <summary>
		/// The total size and CRC are declared up front, before any chunk is sent through
		/// UploadMappingFileChunk.
		/// </summary>
		[OperationContract]
		 ReplicationStartMappingTransferResponse StartMappingFileUpload(string sessionId, Guid replicationSessionId, long totalFileSize, uint crc);

		[OperationContract]
		BaseResponse UploadMappingFileChunk(string sessionId, Guid replicationSesionId, UploadMappingFileChunkDetails mappingChunkDetails);


		/// <summary>
		/// Takes the mapping path and its expected CRC as inputs to the download.
		/// </summary>
		[OperationContract]
		 ReplicationStartDownloadMappingResponse StartMappingFileDownload(string sessionId, Guid replicationSessionId, string mappingPath, uint mappingCrc);

		/// <summary>
		/// Download the Vhd mapping file.
		/// </summary>
		/// <returns>An object containing the details of the mapping file.</returns>
		[OperationContract]
		ReplicationDownloadMappingFileChunkResponse DownloadMappingFileChunk(string sessionId, Guid fileTransferId, long offset, int length);

		/// <summary>
		/// Let the service know that the Vhd Mapping File has finished transferring
		/// </summary>
		[OperationContract]
		BaseResponse EndDownloadMappingFile(string sessionId, Guid fileTransferId);

		[OperationContract]
		BaseResponse Ping(string sessionId);
        
    }
}
