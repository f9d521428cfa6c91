namespace Lannoto.Base.IO {
    /// <summary>
    /// Keeps the lock file beside the locked file: file1.dat is guarded by file1.dat.lock.
    /// </summary>
    public class FileLockerPathProviderSimple : IFileLockerPathProvider {
        public static readonly FileLockerPathProviderSimple Instance = new FileLockerPathProviderSimple();

        public const string LockFileNamePattern = "{0}.lock";

        public string GetLockFilePath(string filePath) {
            return string.Format(LockFileNamePattern, filePath);
        }
    }
}
