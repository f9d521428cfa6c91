/*
 * Moves disk and file data: backup reads a source stream limited to change ranges under a
 * bandwidth cap, restores write to an output stream, and getters expose warnings, failed blocks
 * and byte counts afterwards.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using Lannoto.Common.Encryption;
	using Lannoto.WindowsAgent.Contracts.Data;
	using Lannoto.WindowsAgent.Contracts.Data.Controllers;
	using Lannoto.WindowsAgent.Contracts.Data.Hardware;

	public interface IDataTransfer
	{
		event ProgressEventHandler progressReport;

		/// <summary>
		/// Change ranges arrive sorted by key; numCorruptedBlocksOverride defaults to zero.
		/// </summary>
		void BackupTransferDisk(string diskIdentifier, string diskMetadata, EncryptionKey encryptionKey, Stream sourceStream, bool fullBackup, bool fileBackup,
			SortedDictionary<long, long> changeRanges, int maxKiloBitsPerSecond, bool concurrentWrites, int numCorruptedBlocksOverride = default(int));
		
		void RestoreTransferDisk(string diskIdentifier, string diskMetadata, EncryptionKey encryptionKey, long totalSize, DateTime versionTimestamp,
			Stream outputStream, List<VolumeDetails> volumeDetails, List<string> excludedVolumes, bool skipCorrupted = default(bool));
		
		/// <summary>
		/// Restores a single data stream of one file, located through the NTFS parser.
		/// </summary>
		void RestoreTransferFile(ulong fileFrn, ulong dataStreamIndex, INtfsParser ntfsParser, Stream inputStream, Stream outputStream);

		void StopTransfer();

		List<string> GetWarnings();

		void AddRestoreWithWarning();

		/// <summary>
		/// Counters are read after a transfer ends, including how many zero bytes were written to
		/// the destination.
		/// </summary>
		List<long> GetFailedBlocks();
		long GetBytesReadFromSource();
		long GetBytesWrittenToDestination();
		long GetZeroBytesWrittenToDestination();
	}
}
