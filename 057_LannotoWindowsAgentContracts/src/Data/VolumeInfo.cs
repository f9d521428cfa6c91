/*
 * Data-contract record of a volume's id, block size, size, starting offset, bytes per file record,
 * name, drive letter and serial number. It is serialized as part of FileInfoNtfs entries.
 */
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    [DataContract]
    public class VolumeInfo
    {
        [DataMember]
        public int Id;

        [DataMember]
        public long BlockSize;

        [DataMember]
        public long VolumeSize; 

        [DataMember]
        public long StartingOffset;

        [DataMember]
        public long BytesPerFileRecord;

        [DataMember]
        public string VolumeName;

        [DataMember]
        public string DriveLetter;

        [DataMember]
        public string VolumeSerialNumber;
    }
}
