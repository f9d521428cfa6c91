/*
 * Downloads a named configuration backup file to a destination path, logging through the
 * ILogProvider passed with each call.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigBackupFileDownload
    {
        void DownloadFile(string fileName, string destinationPath, ILogProvider logProvider);
    }
}
