/*
 * Preloaded config for offsite restore jobs: an encryption key, license details of source and
 * destination hosts, and an IPv4 address string.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Lannoto.Contracts.Data.Licensing;
    using System.Runtime.Serialization;

    [DataContract]
    public class OffsiteRestorePreloadedConfig : BasePreloadedConfig {
        [DataMember]
        public string EncryptionKey { get; set; }
        [DataMember]
        public LicenseDetails LicenseDetailsOfSourceHost { get; set; }
        [DataMember]
        public LicenseDetails LicenseDetailsOfDestHost { get; set; }
        [DataMember]
        public string IpV4Address { get; set; }
    }
}
