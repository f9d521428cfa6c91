namespace Lannoto.Store.Foundation.PPF
{
    public static class FileConstants
    { 
        /// <summary>
        /// A format string; {0} takes the file name being replaced.
        /// </summary>
        public const string SafeReplaceOldFilePattern = "{0}_old";

        /// <summary>
        /// File extensions used under the store's folders, each without a leading dot.
        /// </summary>
        public static class Extensions
        {
            // Location and Format of files saved by PagedPayloadManager
            public const string DataFile = "ppf";   // as described in PPF format spec v1.0

            public const string BinaryFile = "bin";  // used for saving minimal amount of ubiquitous data that does not require versioning
            public const string JsonFile = "altj";  // used for saving higher level of versioned data in human-readable format

            public const string OldFile = "old";
        }
    }
}
