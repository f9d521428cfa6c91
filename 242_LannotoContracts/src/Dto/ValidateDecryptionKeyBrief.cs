/*
 * Request carrying a virtual machine system id, a decryption key and an EcHash string, all of
 * which start null.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ValidateDecryptionKeyBrief
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string DecryptionKey { get; set; }
        [DataMember]
        public string EcHash { get; set; }
    }
}
