/*
 * Extends the drive-management directory type with the directory's own id and its parent's id.
 * This lets directories returned in a flat list be linked back to their parents.
 */
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class GranularRestoreDirectory : LannotoDirectoryInfo
    {
        [DataMember]
        public string DirectoryId { get; set; }
        [DataMember]
        public string ParentDirectoryId { get; set; }
    }
}
