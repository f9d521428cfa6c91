/*
 * Restore settings for one virtual disk: its file and platform names, target datastore and path, a
 * BackupLocationBrief destination, and a mounted disk id. Destination is a nested object that
 * stays null until set.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class VirtualDiskRestoreParameterBrief
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string PlatformFilename { get; set; }

        [DataMember]
        public string DatastoreName { get; set; }

        [DataMember]
        public string SelectedDestinationPath { get; set; }

        [DataMember]
        public BackupLocationBrief Destination { get; set; }

        [DataMember]
        public string MountedDiskId { get; set; }
    }
}
