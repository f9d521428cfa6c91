/*
 * Contract for file transfer sessions keyed by a Guid from CreateFileTransferSession, through
 * which data is saved in chunks and read back by offset and length.
 */
using Lannoto.Contracts.Data.Replication;
using System;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication
{
	public interface IReplicationTargetFileTransferManager
	{
		Guid CreateFileTransferSession(string session, uint crc, long fileSize, string filePath = null);

		bool SaveData(Guid fileTransferSessionId, ReplicationMappingBlockDetails chunk);

		/// <summary>
		/// The uint in the tuple has the same type as the crc passed to CreateFileTransferSession.
		/// </summary>
		Tuple<string, uint> UploadedFileDetails(Guid fileTransferSessionId);

		byte[] GetData(Guid fileTransferSessionId, long offset, int length);

		void EndFileSession(string sessionId, bool successful = false);
	}
}
