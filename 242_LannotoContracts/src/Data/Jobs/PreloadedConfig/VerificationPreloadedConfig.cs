/*
 * Preloaded config for verification jobs: an encryption key, license details and the host machine,
 * all serialized as data members.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Lannoto.Contracts.Data.Licensing;
    using Contracts.Data.Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class VerificationPreloadedConfig : BasePreloadedConfig {

        [DataMember]
        public string EncryptionKey { get; set; }
        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }
        [DataMember]
        public Host HostMachine { get; set; }
    }
}
