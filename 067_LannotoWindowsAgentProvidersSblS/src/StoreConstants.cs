namespace Lannoto.WindowsAgent.Providers.SblStore
{
    /// <summary>
    /// Names of the folders, file prefixes and database files that make up the agent's store
    /// layout; changing any value stops existing stores from being found.
    /// </summary>
    internal class StoreConstants
    {
        public const string DataFolder = "Data";
        public const string DataFilePrefix = "Data";
        public const string MappingFolder = "Mapping";
        public const string MetadataFolder = "Metadata";
        public const string MetadataFilePrefix = "Meta";
        public const string ResultsFileName = "Results.altdb";

        public const string DownloadsWorkingFolder = "Downloads";

        public const string FileCataloguePrefix = "FileCatalogue";

        public const string SfsWorkingFolder = "StartFromScratch";
        public const string OffsiteCopyWorkingFolder = "OffsiteCopy";

        public const string SkippedFilesDbName = "SkippedFiles.altdb";
        public const string SkippedFilesDbNameLatest = "SkippedFiles-Latest.altdb";

        public const string StoreRoot = "LannotoWindowsAgentStore";

        /// <summary>
        /// The installation that the store library files the agent's realms under. Agents have no
        /// store service of their own, so they all share this one: a realm that one agent wrote is
        /// found again by another agent restoring from the same location.
        /// </summary>
        public static readonly System.Guid InstallationId = new System.Guid("12347232-6a3a-4b27-b348-9469c193b2e4");
    }
}
