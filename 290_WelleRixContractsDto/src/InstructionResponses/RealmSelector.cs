/*
 * Data contract naming a realm by dedup service id, numeric compression and encryption algorithm
 * codes, a 64-bit key check value and an encoded partition string.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    public class RealmSelector
    {
        [DataMember]
        public string DedupServiceId { get; set; }
        [DataMember]
        public ushort Compression { get; set; }
        [DataMember]
        public ushort EncryptionAlgo { get; set; }
        [DataMember]
        public long KeyCheckValue { get; set; }
        [DataMember]
        public string EncodedPartition { get; set; }
    }
}
