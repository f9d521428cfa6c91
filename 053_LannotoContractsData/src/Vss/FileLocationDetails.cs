using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vss
{
    [DataContract]
    public class FileLocationDetails
    {
        [DataMember]
        public string OriginalFilePath;

        [DataMember]
        public string VssFilePath;

        [DataMember]
        public VssLocationType LocationType;

        /// <summary>
        /// For file level VSS Locations, this will be the root folder. 
        /// For Folder level VSS Locations, this will be the same as the VssFilePath field.
        /// </summary>
        [DataMember]
        public string LocationRoot;

        [DataMember]
        public bool AddedExclusivelyByVss;

        [DataMember]
        public bool AutoRecoveryFile;

        [DataMember]
        public Guid VssSnapshot;
        [DataMember]
        public string VssRoot;
        [DataMember]
        public string VssVolume;
        [DataMember]
        public Guid VssSnapshotSet;
        [DataMember]
        public DateTime VssTime;
    }
}
