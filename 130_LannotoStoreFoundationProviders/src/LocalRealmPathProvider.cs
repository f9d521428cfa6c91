/*
 * Maps a session's files to local disk by sending each file category to one of two
 * RealmFolderPathProvider instances. One is rooted at the working folder and the other at the
 * temporary folder, and both use the uncompressed filename provider. File path queries go to
 * whichever provider the category selects. Realm-level folder properties and lock file paths are
 * not served here and throw NotSupportedException.
 */
using System;
using System.IO;

using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
	/// <summary>
	/// Path provider suitable for working folder.
	/// </summary>
	public class LocalRealmPathProvider : IRealmPathProvider
	{
		public readonly IRealmPathProvider TempFolderPathProvider;
		public readonly IRealmPathProvider WorkingFolderPathProvider;

		/// <summary>
		/// Each folder goes through RealmFolderPathProvider's string constructor, which normalizes
		/// it with PathHelpers.NormalizePath.
		/// </summary>
		public LocalRealmPathProvider(string tempFolder, string workingFolder)
		{
			TempFolderPathProvider = new RealmFolderPathProvider(tempFolder, UncompressedFilenameProvider.Instance);
			WorkingFolderPathProvider = new RealmFolderPathProvider(workingFolder, UncompressedFilenameProvider.Instance);
		}

		#region IRealmPathProvider Members

		/// <summary>
		/// Files are split across two roots, so these realm-level getters all throw
		/// NotSupportedException instead of returning either root.
		/// </summary>
		public string RealmPath
		{
			get { throw new NotSupportedException(); }
		}

		public string MetadataPath
		{
			get { throw new NotSupportedException(); }
		}

		public string EntityPath
		{
			get { throw new NotSupportedException(); }
		}

		public string DataFolder
		{
			get { throw new NotSupportedException(); }
		}

		#endregion
		#region IFilePathProvider members

		public string GetFilePath(FileMetadata fileInfo)
		{
			// The root is chosen by category and that provider builds the path; an unlisted
			// category throws ArgumentException before any path is built.
			return GetPathProvider(fileInfo).GetFilePath(fileInfo);
		}

		public string GetFileDirectory(FileMetadata fileInfo)
		{
			return GetPathProvider(fileInfo).GetFileDirectory(fileInfo);
		}

		public string GetLockFilePath(FileMetadata fileInfo)
		{
			throw new NotSupportedException();
		}

		#endregion

		/// <summary>
		/// Gets the path provider to use for this file category.
		/// </summary>
		private IRealmPathProvider GetPathProvider(FileMetadata fileInfo)
		{
			// The first group resolves under the working folder and the second, with the header,
			// bitmap and metadata categories, under the temporary folder. Any other category falls
			// to the default and throws; for example, PagedPayloadFile is not listed.
			switch (fileInfo.Category)
			{
				case FileCategory.DefaultCompletedMilestone:
				case FileCategory.PagedCompletedMilestone:
				case FileCategory.Metadata:
				case FileCategory.PendingInterims:
				// The entity's files that the working folder keeps between sessions: its version
				// mappings, interims, lifespan and the working folder's own integrity record.
				case FileCategory.MappingDb:
				case FileCategory.InterimMappingDb:
				case FileCategory.Lifespan:
				case FileCategory.IntegrityCheck:
					return WorkingFolderPathProvider;

				case FileCategory.DefaultCompletedMilestoneHeader:
				case FileCategory.DefaultCompletedMilestoneBitmap:
				case FileCategory.DefaultCompletedMilestoneMetadata:
				case FileCategory.PagedCompletedMilestoneHeader:
				case FileCategory.PagedCompletedMilestoneBitmap:
				case FileCategory.PagedCompletedMilestoneMetadata:
				case FileCategory.InterimsEnvelopeMetadata550:
				case FileCategory.InterimEntryMetadata550:
				case FileCategory.SetMetadata:
				case FileCategory.LastSuccessfulBackupInfo:
				// Made in the session and uploaded by it.
				case FileCategory.LinkSolo:
				case FileCategory.VmConfig:
					return TempFolderPathProvider;
				default:
					break;
			}
			throw new ArgumentException(String.Format("Unsupported FileCategory: {0}", fileInfo), "fileInfo");
		}
	}
}
