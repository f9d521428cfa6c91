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
    }
}
