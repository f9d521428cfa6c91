using System.Collections.Generic;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces
{
    /// <summary>
    /// Data operations on the file and volume tables of the catalogue store.
    /// </summary>
    public interface ICatalogue
    {
        // Inserts FileInfoCatalogue records 
        void InsertFileRecord(FileInfoNtfs fileInfoNtfs, int volumeId);
        
        /// <summary>
        /// Returns file-record objects rather than VolumeInfo objects.
        /// </summary>
        List<FileInfoNtfs> GetAvailableVolumes();
        
        // Get list of files in CatalogueBrowserFolder
        List<FileInfoNtfs> GetFilesInFolder(string folderId);
        
        /// <summary>
        /// Both lists act as filters. How empty or null lists are treated is left to the
        /// implementation.
        /// </summary>
        List<FileInfoNtfs> GetAllFileInfoRecords(List<VolumeInfo> volumeInfoList, List<string> fileReferenceNumbers);
        
        /* VolumeInfo Table */
        // Get VolumeRecord from Volume name
        VolumeInfo GetVolumeRecordByVolumeName(string volumeName);
        
        // Insert Volume Information 
        void InsertVolumeRecord(VolumeInfo volumeDetails);
        
        // Get all volume records
        List<VolumeInfo> GetAllVolumeRecords();
    }
}
