/*
 * Data contracts for VSS file mapping. FileLocationDetails links a file's original path to its
 * path inside a snapshot, with the location type and root, the snapshot and snapshot-set ids, the
 * volume and the snapshot time. VmVssDescriptor groups these for one virtual machine. All members
 * are public fields rather than properties, which DataContractSerializer handles the same way.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using System;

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

    [DataContract]
    public class VmVssDescriptor
    {
        [DataMember]
        public string VmId;

        [DataMember]
        public VirtualMachine VirtualMachineDetails;

        /// <summary>
        /// This has no initializer, so it is null until assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<FileLocationDetails> FileLocationDetails;

        [DataMember]
        public bool GetXmlFilesFailedWithExclusionsPresent;
    }
}
