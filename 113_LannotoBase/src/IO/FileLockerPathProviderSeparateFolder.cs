namespace Lannoto.Base.IO {
    using System.IO;

    /// <summary>
    /// File locker path provider that puts all locks into a seperated lock folder.
    /// Dat->
    ///    Subfolder->
    ///       file1.dat
    ///       file2.dat
    /// 
    /// becomes
    /// 
    /// Locks->
    ///    Subfolder->
    ///       file1.lock
    ///       file2.lock
    /// 
    /// </summary>
    public class FileLockerPathProviderSeparateFolder : IFileLockerPathProvider {

        /// <summary>
        /// Lock file folder in absolute path format.
        /// </summary>
        public readonly string LockFilesBaseFolder;

        /// <summary>
        /// Lock file filename pattern, with  '{0}' placeholder for original filename part.
        /// </summary>
        public readonly string LockFileNamePattern;

        /// <summary>
        /// Base folder for files, that is replaced by the lock folder. In absolute path format.
        /// </summary>
        public readonly string FilesBaseFolder;

        public const string DefaultLockFileNamePattern = "{0}.lock";

        /// <summary>
        /// Constructor.
        /// 
        /// The separate folder path needs to be defined in absolute path format.
        /// 
        /// Filename allows only the '{0}' placeholder.
        /// </summary>
        /// <param name="filesBaseFolder"></param>
        /// <param name="lockFilesBaseFolder"></param>
        /// <param name="lockFileNamePattern"></param>
        public FileLockerPathProviderSeparateFolder(string filesBaseFolder, string lockFilesBaseFolder, string lockFileNamePattern = DefaultLockFileNamePattern) {
            this.LockFilesBaseFolder = lockFilesBaseFolder;
            this.LockFileNamePattern = lockFileNamePattern;
            this.FilesBaseFolder = filesBaseFolder;
        }

        /// <summary>
        /// Converts the path of the locked file into the lock file path.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public string GetLockFilePath(string filePath) {
            string filename = Paths.GetFileName(filePath);
            // The pattern must hold only the {0} placeholder; any other placeholder makes
            // string.Format throw FormatException.
            filename = string.Format(this.LockFileNamePattern, filename);

            string dirName = Paths.GetDirectoryName(filePath);
            // The directory is expressed relative to FilesBaseFolder so the same subfolder layout
            // is rebuilt under the lock folder.
            string relativePath = dirName.MakeRelative(this.FilesBaseFolder);

            // For example, Dat\Subfolder\file1.dat with the default pattern maps to
            // Locks\Subfolder\file1.dat.lock, keeping the original extension.
            return Paths.CombineMultiple(this.LockFilesBaseFolder, relativePath, filename);
        }


    }
}
