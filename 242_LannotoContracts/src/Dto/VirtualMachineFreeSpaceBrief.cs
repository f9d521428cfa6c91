/*
 * Bundles, for one virtual machine, the host id, a nested restore-details record, the source path,
 * a DeleteFrom string, a DeleteAll flag and the backup location. It also carries realm, customer,
 * root-folder and cluster ids, an integer version format, and a timezone offset, id and UTC
 * timestamp. The last members are the primary and ShrinkDataFiles flags. The nested records stay
 * null until set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VirtualMachineFreeSpaceBrief
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public VirtualMachineRestoreDetailsBrief VirtualMachine { get; set; }

        [DataMember]
        public string SourcePath { get; set; }

        [DataMember]
        public string DeleteFrom { get; set; }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember]
        public bool DeleteAll { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public int VersionFormat { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string RootFolderName { get; set; }

        [DataMember]
        public int TimezoneOffset { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }
        [DataMember]
        public string UtcTimeStamp { get; set; }

        [DataMember]
        public bool ShrinkDataFiles { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
    }
}
