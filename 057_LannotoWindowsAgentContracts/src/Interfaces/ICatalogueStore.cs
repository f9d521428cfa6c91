/*
 * File catalogue storage: set a database path, build a catalogue from NTFS file records for a
 * volume, then look files up by folder or by file reference numbers.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using System;
	using System.Collections.Generic;

	using Lannoto.WindowsAgent.Contracts.Data;

	public interface ICatalogueStore : IDisposable
	{
		void SetDatabasePath(string databasePath);

		bool CreateCatalogue(IEnumerable<FileInfoNtfs> fileInfoList, VolumeInfo volumeInfo);

		List<FileInfoNtfs> GetFilesInFolder(string databasePath, string folderId);

		List<FileInfoNtfs> GetFileInfoRecords(string databasePath, List<string> fileReferenceNumbers);
	}
}
