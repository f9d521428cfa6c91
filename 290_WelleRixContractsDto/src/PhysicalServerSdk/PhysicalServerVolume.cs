/*
 * Describes one volume of a physical server: ids, names, file system, free space and disk size,
 * description, serial number, and whether it is protected and supported.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerVolume
    {
        #region Properties

        /// <summary>
        /// Id and VolumeId, and likewise Name and VolumeName, are separate members with no link
        /// between them here; each is set on its own.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FileSystem { get; set; }

        [DataMember]
        public long FreeSpace { get; set; }

        [DataMember]
        public long DiskSize { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember]
        public string VolumeSerialNumber { get; set; }

        /// <summary>
        /// IsProtected and IsSupported default to false when the member is missing on read.
        /// </summary>
        [DataMember]
        public bool IsProtected { get; set; }

        [DataMember]
        public bool IsSupported { get; set; }

        #endregion
    }
}
