namespace Lannoto.Base.IO {
    /// <summary>
    /// Maps the path of a file to the path of the lock file that guards it.
    /// </summary>
    public interface IFileLockerPathProvider {
        string GetLockFilePath(string filePath);
    }
}
