/*
 * Describes one virtual disk by its key, UUID, file name, capacity, change id and datastore, all
 * serialized as data members.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vmware
{
    [DataContract]
    public class Vmdk
    {
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string Uuid { get; set; }
        [DataMember]
        public string Filename { get; set; }
        [DataMember]
        public long DiskCapacity { get; set; }
        [DataMember]
        public string ChangeId { get; set; }
        [DataMember]
        public string Datastore { get; set; }
    }
}
