/*
 * Preloaded configuration for a verification job. It carries the encryption key, license details,
 * the host machine and store service details.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class VerificationPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public string EncryptionKey { get; set; }

        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }

        [DataMember]
        public HostBase HostMachine { get; set; }

        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        public VerificationPreloadedConfig() : base()
        {
        }
    }
}
