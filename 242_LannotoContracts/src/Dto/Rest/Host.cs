/*
 * Data-contract record for one hypervisor host: its id and hypervisor reference, its type, label,
 * name and server address, a count of its virtual machines, and username, password and domain
 * fields. The credential fields serialize with the rest, so any payload built from this type
 * carries them.
 */
namespace Lannoto.Contracts.Dto.Rest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class Host
    {
        #region Members
        [DataMember]
        public string LannotoHostId { get; set; }
        [DataMember]
        public string LannotoHypervisorRef { get; set; }
        [DataMember]
        public string HypervisorType { get; set; }
        [DataMember]
        public string LannotoHostLabel { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string ServerAddress { get; set; }
        [DataMember]
        public int NumberOfVirtualMachines { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string Domain { get; set; }
        #endregion

        #region Constructor(s)
        #endregion
    }
}
