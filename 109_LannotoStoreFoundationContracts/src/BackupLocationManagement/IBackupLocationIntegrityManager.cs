/*
 * Reports whether a file, given by its FileSite, needs a resync.
 */
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement
{
    public interface IBackupLocationIntegrityManager
    {
        bool FileResyncRequired(FileSite fileSite);
    }
}
