/*
 * NTFS metadata reader: scan a volume or load a saved scan, then answer questions about files by
 * reference number and data stream index, map block positions back to files, and produce byte
 * ranges for file-level backup and restore.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using Lannoto.WindowsAgent.Contracts.Data;
	using Lannoto.WindowsAgent.Contracts.Data.Controllers;

	public interface INtfsParser : IDisposable
	{
		void ScanDisks(string VolumePath);

		bool IsDirectory(ulong fileFrn);

		bool IsResident(ulong fileFrn, ulong dataStreamIndex);

		bool SaveToFile(string filePath, VolumeInfo volumeInfo);

		/// <summary>
		/// Loading takes a volume start offset alongside the saved file path.
		/// </summary>
		bool LoadFromFile(string filePath, long volumeStartOffset);

		long GetBytesPerCluster();

		long GetBytesPerFileRecord();

		ulong GetDataStreamCount(ulong fileFrn);

		/// <summary>
		/// Maps a block position back to the reference number of the file holding it.
		/// </summary>
		ulong FindFileFrnFromBlockPosition(long blockPosition);

		ulong GetFileSize(ulong fileFrn, ulong dataStreamIndex);

		ulong GetByteOffset(ulong fileFrn, ulong dataStreamIndex);

		string GetFilePath(ulong fileFrn);

		string GetParentPath(ulong fileFrn);

		/// <summary>
		/// The data stream index defaults to zero when omitted.
		/// </summary>
		string GetFileName(ulong fileFrn, ulong dataStreamIndex = 0UL);

		FileAttributes GetFileAttributes(ulong fileFrn);

		/// <summary>
		/// Builds included file ranges from the directory list; the skipped-files provider is
		/// optional and defaults to null.
		/// </summary>
		FilteredFileInfo GetIncludedFileRanges(List<FlrBackupInfo> flrBackupInfoList, VolumeInfo volumeInfo, DateTime backupVersion, ISkippedFilesProvider skippedFilesProvider = null);

		Dictionary<long, long> GetDataStreamRanges(ulong fileFrn, ulong dataStreamIndex);
		
		List<ulong> GetAllFilesToRestore(ulong parentFolderFrn);
		
		List<FileInfoNtfs> GetAllFilesInParent(int volumeIndex, ulong parentFolderFrn, string searchTerm, bool includeFolders);
	}
}
