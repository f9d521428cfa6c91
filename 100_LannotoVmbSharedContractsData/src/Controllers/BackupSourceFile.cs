/*
 * Describes one file picked up for a backup as a serializable record. It holds the same file under
 * its source, platform and Vss paths, its VM configuration data, a location kind and a set of
 * flags, plus a key, capacity, change id and data store. Its only logic is RenderTo, which
 * flattens all thirteen members into a property bag for trace output.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.Vss;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    [DataContract]
    public class BackupSourceFile : IRenderableAsProperties
    {
        [DataMember]
        public string SourcePath { get; set; }

        [DataMember]
        public string PlatformPath { get; set; }

        [DataMember]
        public string VssPath { get; set; }

        [DataMember]
        public VmConfigFile VmConfigFile { get; set; }

        [DataMember]
        public bool IsVmConfigFile { get; set; }

        [DataMember]
        public bool IsFileOnClusterSharedVolume { get; set; }

        [DataMember]
        public VssLocationType LocationType { get; set; }

        [DataMember]
        public bool AddedExclusivelyByVss { get; set; }

        [DataMember]
        public bool AutoRecoveryFile { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public long DiskCapacity { set; get; }

        [DataMember]
        public string ChangeId { set; get; }

        [DataMember]
        public string DataStore { set; get; }

        /// <summary>
        /// Writes each member under its own name through the dictionary indexer, so a key already
        /// in props is overwritten rather than raising an error. VmConfigFile and LocationType go
        /// in as objects, not flattened or formatted.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(SourcePath)] = SourcePath;
            props[nameof(PlatformPath)] = PlatformPath;
            props[nameof(VssPath)] = VssPath;
            props[nameof(VmConfigFile)] = VmConfigFile;
            props[nameof(IsVmConfigFile)] = IsVmConfigFile;
            props[nameof(IsFileOnClusterSharedVolume)] = IsFileOnClusterSharedVolume;
            props[nameof(LocationType)] = LocationType;
            props[nameof(AddedExclusivelyByVss)] = AddedExclusivelyByVss;
            props[nameof(AutoRecoveryFile)] = AutoRecoveryFile;
            props[nameof(Key)] = Key;
            props[nameof(DiskCapacity)] = DiskCapacity;
            props[nameof(ChangeId)] = ChangeId;
            props[nameof(DataStore)] = DataStore;
        }
    }
}
