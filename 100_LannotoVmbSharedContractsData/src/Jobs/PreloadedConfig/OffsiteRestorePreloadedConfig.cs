/*
 * Preloaded configuration for an offsite restore: encryption key, license details for the source
 * and destination hosts, an IPv4 address string and store service details.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class OffsiteRestorePreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public string EncryptionKey { get; set; }

        [DataMember]
        public LicenseDetails LicenseDetailsOfSourceHost { get; set; }

        [DataMember]
        public LicenseDetails LicenseDetailsOfDestHost { get; set; }

        [DataMember]
        public string IpV4Address { get; set; }

        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        public OffsiteRestorePreloadedConfig() : base()
        {
        }
    }
}
