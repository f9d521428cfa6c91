using System;
using System.IO;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using RenvaNor.Contracts.CloudStorage.Interfaces;

namespace Lannoto.Providers.Deduplication.DataTransfer {
	/// <summary>
	/// Fetches one block from cloud storage for a restore, keyed by its plaintext checksum. Retries
	/// are left to the caller.
	/// </summary>
	public class AzureDownloadBlock : IDownloadBlock {
		private readonly Guid   azureSessionId;
		private readonly ICloudStorageProvider cloudProvider;

		/// <summary>
		///   Constructor for the azure download block.
		/// </summary>
		/// <param name="azureStorage">provider representing the basic
		///   azure accessors</param>
		/// <param name="azureSessionId">the id of the restore session</param>
		public AzureDownloadBlock(ICloudStorageProvider azureStorage,
			Guid                                        azureSessionId) {
			// Both values are fixed for the object's lifetime, so every download goes through the
			// same session.
			cloudProvider          = azureStorage;
			this.azureSessionId    = azureSessionId;
		}

		/// <summary>
		///   This could be a download that represnts the FIRST attempt, or a
		///   retry.  Don't call retry code from this method.  Expectation is that
		///   calling code will manage retry.
		/// </summary>
		/// <param name="plaintextChecksum">plaintext check sum</param>
		/// <param name="dest">the destination stream to pull the block into during
		///   a restore</param>
		public void DownloadBlock(byte[] plaintextChecksum, Stream dest) {
			// Storage holds blocks under a block id derived from the plaintext checksum, not under
			// the raw checksum bytes.
			var checksumBuffer
				= AzureBackupContext.AzureBlockId(plaintextChecksum);
			cloudProvider.DownloadBlock(azureSessionId, checksumBuffer, dest);
		}
	}
}
