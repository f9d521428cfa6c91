/*
 * Store of files skipped during backup, grouped per volume, with a reason and an ignored flag;
 * supports paged search, deletion and an explicit transaction commit.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;
	using System.Collections.Generic;

	using Lannoto.WindowsAgent.Contracts.Data;

	public interface ISkippedFilesProvider : IDisposable
	{
		void AddVolumeInfo(VolumeInfo volumeInfo);
	
		void SetIgnoredFiles(List<string> fileIds, bool ignored);
	
		void DeleteSkippedFile(VolumeInfo volumeInfo, string path);
	
		/// <summary>
		/// Returns a count; dbName is optional and defaults to null.
		/// </summary>
		int DeleteAllSkippedFiles(VolumeInfo volumeInfo, string dbName = null);

		void AddSkippedFile(VolumeInfo volumeInfo, string path, DateTime backupVersion, SkippedFileReason reason, bool IsIgnored, bool isNew);
 
		string GetDriverLetterFromVolumeSerialNumber(string volumeSerialNumber);
	
		IEnumerable<SkippedFileInfo> GetSkippedFiles(bool includeIgnored, VolumeInfo volumeInfo);

		/// <summary>
		/// Paged query: limit and offset select a page, and hasMore reports whether further rows
		/// exist.
		/// </summary>
		IEnumerable<SkippedFileInfo> GetSkippedFiles(int limit, int offset, string searchTerm, bool resolveDriveLetters, bool includeIgnored, out bool hasMore, VolumeInfo volumeInfo);
	
		IEnumerable<SkippedFileInfo> GetIgnoredSkippedFiles(string volumeSerialNumber);

		void CommitTransaction();
	}
}
