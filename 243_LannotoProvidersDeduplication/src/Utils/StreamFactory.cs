namespace Lannoto.Providers.Deduplication.Utils
{
	#region Using Directives

	using System;
	using System.IO;
	

	using Lannoto.Common.Error;

	using Lannoto.Base;
	using Lannoto.Base.Errors;
	using Lannoto.Base.Streams;
	using Lannoto.Common.Utils;
	using Lannoto.Contracts.Data.DataTransfer;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Contracts;
	using Lannoto.Store.Contracts;

	#endregion

	/// <summary>
	/// Factory of Streams for block access or to block referral files.
	/// </summary>
	internal static class StreamFactory
	{
		#region Backup File

		/// <summary>
		/// Creates a backup source stream from a backup source
		/// </summary>
		/// <param name="source">The backup source we want to create a stream from</param>
		/// <returns>A source Stream</returns>
		public static Stream CreateBackupSourceStream(ExtendedStoreSourceDescriptor source)
		{
			// The host OS version decides whether read reset is enabled for cluster shared volume
			// files.
			var sourceVersion = Common.Utils.AltEnvironment.EnvironmentInfo.Version;
			var nameMajor = sourceVersion.Major;

			// Read reset only applies on a cluster shared volume, on version 6.2 or later, and
			// when a full read is needed (first backup, or a change-range type other than
			// NoIncrementalMarker).
			var options = new StreamOptions
			{
				ReadReset = source.IsFileOnClusterSharedVolume
					&& (nameMajor > 6 || nameMajor == 6 && sourceVersion.Minor >= 2)
					&& (source.FirstBackup || source.ChangeRangeType != ChangeRangeTypes.NoIncrementalMarker),
			};

			// Full reads open the file read-only; incremental-marker reads use the system backup
			// read mode.
			return new AltFileStream(
				source.SourcePath, 
				source.FirstBackup || source.ChangeRangeType != ChangeRangeTypes.NoIncrementalMarker
					? AltFileStream.OpenMode.ReadOnly
					: AltFileStream.OpenMode.OpenTrueSystemBackupRead,
				null,
				options);
		}

		/// <summary>
		/// Creates a backup source stream from a backup source for 2016
		/// </summary>
		/// <param name="source">The backup source we want to create a stream from</param>
		/// <returns>A source Stream</returns>
		public static Stream CreateBackupSourceStream2016(ExtendedStoreSourceDescriptor source)
		{
			var sourceVersion = Common.Utils.AltEnvironment.EnvironmentInfo.Version;
			var nameMajor = sourceVersion.Major;
			// Rejects hosts with a major version below 10, with the version number as the message.
			if (nameMajor < 10)
				throw new NotSupportedException(nameMajor.ToString());

			// With the major version already 10 or above, the version test always holds, so only
			// the volume and backup-type conditions decide.
			var options = new StreamOptions
			{
				ReadReset = source.IsFileOnClusterSharedVolume
					&& (nameMajor > 6 || nameMajor == 6 && sourceVersion.Minor >= 2)
					&& (source.FirstBackup || source.ChangeRangeType != ChangeRangeTypes.NoIncrementalMarker),
			};

			// The same backup-type test chooses between the semantic incremental and semantic
			// system backup read modes.
			return new AltFileStream(
				source.SourcePath,
				source.FirstBackup || source.ChangeRangeType != ChangeRangeTypes.NoIncrementalMarker
					? AltFileStream.OpenMode.OpenSemanticIncrementalRead
					: AltFileStream.OpenMode.OpenSemanticSystemBackupRead,
				null,
				options);
		}
		#endregion

		#region Raw Data File

		/// <summary>
		/// Opens a raw data file to read blocks from during a restore; backups may go on reading
		/// the same file.
		/// </summary>
		public static Stream CreateRestoreSourceStream(string path, ILogProvider logger)
		{
			return new AltFileStream(path, AltFileStream.OpenMode.OpenRead, logger);
		}

		/// <summary>
		/// Opens a raw data file to write blocks into during a backup. The first backup to the file
		/// creates it anew, truncating what was there; later backups write into the existing file,
		/// which is created if missing.
		/// </summary>
		public static Stream CreateBackupDestinationStream(string path, bool firstBackup, Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider config, ILogProvider logger)
		{
			return new AltFileStream(
				path,
				firstBackup ? AltFileStream.OpenMode.Create : AltFileStream.OpenMode.ReadWriteCreate,
				logger);
		}

		#endregion
	}
}
