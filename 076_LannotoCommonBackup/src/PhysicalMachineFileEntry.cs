/*
 * Serializable physical-machine file entry that implements the hash-and-timestamp contract and
 * adds a machine name and a UEFI-required flag, all marked as data members.
 */
using System.Runtime.Serialization;

namespace Lannoto.Common.Backup
{
    [DataContract]
    public class PhysicalMachineFileEntry : ICustomFileEntry
    {
        [DataMember]
        public bool MachineRequiresUefi { get; set; }

        [DataMember]
        public string ECHash { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public System.DateTime VersionTimestamp { get; set; }
    }
}
