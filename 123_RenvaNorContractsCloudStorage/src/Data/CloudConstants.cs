namespace RenvaNor.Contracts.CloudStorage.Data
{
	/// <summary>
	/// File names used for the stored per-VM files. Changing any value breaks lookup of files
	/// already written under the old name.
	/// </summary>
	public class CloudConstants
	{
		/// <summary>
		/// Fixed name with no timestamp, so there is one backup data file per VM.
		/// </summary>
		public const string BackupDbFilename = "BackupData.dat";

		/// <summary>
		/// Old base filename. Use MappingDbCompressedPattern instead.
		/// </summary>
		public const string MappingDbBase = "Map";

		/// <summary>
		/// Extension text without a leading dot.
		/// </summary>
		public const string OldFileExtension = "old";

		/// <summary>
		/// File extension for the compressed SQL database.
		/// </summary>
		public const string CompressedDatabaseFileExtension = "altdb.altc";

		/// <summary>
		/// File extension for a compressed blob
		/// </summary>
		public const string CompressedFileExtension = "bin.altc";

		/// <summary>
		/// Pattern: "Map{DateTimeRepresentation}.altdb.altc"
		/// </summary>
		public const string MappingDbCompressedPattern = "Map{0:yyyyMMdd'T'HHmmssK}." + CompressedDatabaseFileExtension;

		/// <summary>
		/// The Pattern for to write a mapping db
		/// </summary>
		public const string MappingDbPattern = "Map{0:yyyyMMdd'T'HHmmssK}.altdb";

		/// <summary>
		/// "Lifetime.altdb.altc"
		/// </summary>
		public const string LifetimeDbCompressedFilename = "Lifetime." + CompressedDatabaseFileExtension;

		/// <summary>
		/// "Lifetime.altdb"
		/// </summary>
		public const string LifetimeDbFilename = "Lifetime.altdb";

		/// <summary>
		/// Beginning of the config file name. Use VmConfigFileCompressedPattern instead.
		/// </summary>
		public const string VmConfigFileBase = "Cfg";

		/// <summary>
		/// Pattern for writing the config file: "Cfg{DateTimeRepresentation}_#CFGID#.bin.altc"
		/// </summary>
		public const string VmConfigFileCompressedPattern = VmConfigFileBase + "{0:yyyyMMdd'T'HHmmssK}_{1}." + CompressedFileExtension;

		/// <summary>
		/// Pattern for writing the config file: "Cfg{DateTimeRepresentation}_#CFGID#.bin"
		/// </summary>
		public const string VmConfigFilePattern = VmConfigFileBase + "{0:yyyyMMdd'T'HHmmssK}_{1}.bin";

		#region Constructors

		/// <summary>
		/// All members are constants, so an instance carries no state.
		/// </summary>
		public CloudConstants()
		{
		}

		#endregion Constructors
	}
}
