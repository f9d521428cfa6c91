/*
 * Builds realm file paths under a folder, taken either from a realm session descriptor or given
 * explicitly. It also builds the paged payload file paths: the payload itself through the base
 * class's filename rules, and its header and numbered metadata copies as fixed names in the data
 * folder.
 */
using System;

using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
	public class RealmFolderPathProvider : BaseRealmPathProvider, IFolderPPFPathProvider
	{
		public RealmFolderPathProvider(RealmSessionOperationDescriptor sessionDescriptor, IFilenameProvider filenameProvider)
			: base(sessionDescriptor, filenameProvider)
		{
		}

		public RealmFolderPathProvider(string realmFolder, IFilenameProvider filenameProvider)
			: base(PathHelpers.NormalizePath(realmFolder), filenameProvider)
		{
		}

		public string GetPagedPayloadFilePath(int ppfId)
		{
			// The id is wrapped as PagedPayloadFile metadata, so the base GetFilePath and its
			// filename provider name the file.
			var filePath = GetFilePath(new FileMetadata(FileCategory.PagedPayloadFile, new Contracts.FilePayloads.IdPayload(ppfId)));
			return filePath;
		}

		public string GetPagedPayloadFileHeaderPath(FileMetadata fileMetadata)
		{
			if (fileMetadata.Category != FileCategory.PagedPayloadFile)
				throw new ArgumentException(String.Format("Unsupported FileCategory: {0}", fileMetadata), "fileMetadata");

			var id = ((Contracts.FilePayloads.IdPayload)fileMetadata.Payload).Id;
			// For id 7 this gives PH_7.ppfh in DataFolder; the payload cast throws if the payload
			// is not an IdPayload.
			string fileName = String.Format("PH_{0}.ppfh", id);
			
			var combine = PathHelpers.Combine(DataFolder, fileName);

			return combine;
		}

		public string GetPagedPayloadFileMetadataPath(FileMetadata fileMetadata, int copyNumber)
		{
			if (fileMetadata.Category != FileCategory.PagedPayloadFile)
				throw new ArgumentException(String.Format("Unsupported FileCategory: {0}", fileMetadata), "fileMetadata");

			var id = ((Contracts.FilePayloads.IdPayload)fileMetadata.Payload).Id;
			// Id 7 with copy 2 gives PM_7_C2.ppfm in DataFolder.
			string fileName = String.Format("PM_{0}_C{1}.ppfm", id, copyNumber);

			return PathHelpers.Combine(DataFolder, fileName);
		}
	}
}
