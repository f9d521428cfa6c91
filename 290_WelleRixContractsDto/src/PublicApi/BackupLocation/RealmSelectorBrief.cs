/*
 * Selects a realm by DedupServiceId, with compression and encryption algorithm as 16-bit unsigned
 * codes, a key check value and an encoded partition string.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.BackupLocation
{
    [DataContract]
    public class RealmSelectorBrief
    {
        [DataMember]
        public string DedupServiceId { get; set; }
        [DataMember]
        public UInt16 Compression { get; set; }
        [DataMember]
        public UInt16 EncryptionAlgo { get; set; }
        [DataMember]
        public string KeyCheckValue { get; set; }
        [DataMember]
        public string EncodedPartition { get; set; }
    }
}
