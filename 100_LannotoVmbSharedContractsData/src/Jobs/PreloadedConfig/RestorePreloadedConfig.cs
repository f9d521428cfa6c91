/*
 * Preloaded configuration for a restore. It has the same five members as
 * OffsiteRestorePreloadedConfig: encryption key, source and destination host licenses, an IPv4
 * address and store service details.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class RestorePreloadedConfig : BasePreloadedConfig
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

        public RestorePreloadedConfig() : base()
        {
        }
    }
}
