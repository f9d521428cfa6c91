/*
 * Declares per-entity access to LastSuccessfulBackupInfo through fetch, put and touch. It also
 * loads and saves FileSite records and moves files between the working folder and storage by
 * FileMetadata.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IWorkingFolderIntegrityManager
    {
        LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo(EntityIdentifier entity);

        void PutLastSuccessfulBackupInfo(EntityIdentifier entity, LastSuccessfulBackupInfo info);

        void TouchLastSuccessfulBackupInfo(EntityIdentifier entity);

        FileSite LoadFileSite(FileMetadata fileMetadata);

        void SaveFileSite(FileSite fileSite);

        void FetchFileToWorkingFolderIfNotExists(FileMetadata fileMetadata);
        
        void PutFileFromWorkingFolder(FileMetadata fileMetadata);
    }
}
