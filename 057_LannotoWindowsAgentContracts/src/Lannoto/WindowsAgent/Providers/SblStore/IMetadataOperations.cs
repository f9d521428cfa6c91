/*
 * Declares reads and writes against one metadata file, each member taking that file's path first:
 * failed block offsets go in and come out as lists of long, and volume, restore and disk details
 * are read back.
 */
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Providers.SblStore
{
	public interface IMetadataOperations
	{
		void AddFailedBlocks(string metadataPath, List<long> failedBlockOffsets);

		void SetVersionMetadata(
			string metadataFilePath,
			string diskIdentifier,
			PhysicalDiskLayout physicalDiskLayout,
			List<string> excludedVolumes);

		List<long> GetFailedBlocks(string metadataFilePath);

		/// <summary>
		/// excludeUnnamedVolumes lets callers drop volumes without a name from the returned list.
		/// </summary>
		List<SavedVolumeDetails> GetVolumesAvailableForRestore(string metadataFilePath, bool excludeUnnamedVolumes);

		DiskSpecificRestoreDetails GetDiskRestoreDetails(string metadataFilePath);

		bool IsSystemDisk(string metadataPath);

		string GetUniqueId(string metadataPath);
	}
}
