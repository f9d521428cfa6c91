/*
 * Error type for the store databases, whose key constants are passed, with the Resources type and
 * any arguments, to the LannotoError base.
 */
namespace Lannoto.Store.Databases {
	using Lannoto.Common.Error;
	using Lannoto.Store.Databases.Resource.Properties;
	using System;
	public class StoreDatabaseException : LannotoError {
		/// <summary>
		/// Because of nameof, each key string equals its constant's name, so renaming a constant
		/// also changes the key looked up against Resources.
		/// </summary>
		public const string AddingFileToTheBackupFailed = nameof(AddingFileToTheBackupFailed);
		public const string FileIsCorrupted = nameof(FileIsCorrupted);
		public const string MapDbDeleteFileFailed = nameof(MapDbDeleteFileFailed);
		public const string MapDbDeleteIntervalFailed = nameof(MapDbDeleteIntervalFailed);
		public const string MapDbInsertBlocksFailed = nameof(MapDbInsertBlocksFailed);
		public const string MapDbMergeInterimBoundaryCheckFailed = nameof(MapDbMergeInterimBoundaryCheckFailed);
		public const string ReadingBlockMetadataFailed = nameof(ReadingBlockMetadataFailed);
		public const string TrackingBlockInBackupDatabaseFailed = nameof(TrackingBlockInBackupDatabaseFailed);
		public StoreDatabaseException( string key, params string[] arguments ) : base( key, typeof( Resources ), arguments ) { }
		/// <summary>
		/// Same as the other constructor, but also keeps the exception that caused the failure as
		/// the inner exception.
		/// </summary>
		public StoreDatabaseException( string key, Exception innerException, params string[] arguments ) : base( key, typeof( Resources ), innerException, arguments ) { }
	}
}
