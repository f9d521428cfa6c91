/*
 * Copies files while locking or unlocking them; lockAfterTransfer defaults to true and
 * deleteSourceFile to false, so callers opt out of locking and into deleting.
 */
namespace Lannoto.Contracts.Interfaces.BackupData;

public interface IFileTransferLocker
{
    void CopyAndLockSourceFile(string sourceFileLocation, string destinationFileLocation, bool lockAfterTransfer = true);
    void CopySourceLockedFile(string sourceFileLocation, string destinationFileLocation);
    void CopyAndUnlockDestinationFile(string sourceFileLocation, string destinationFileLocation, bool deleteSourceFile = false);
    void UnlockFile(string fileLocation);
    string GetLockedFilePath(string filepath);
}
