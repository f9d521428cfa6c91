/*
 * Preloaded configuration for the free space wizard, carrying only the store service details.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class FreeSpaceWizardPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        public FreeSpaceWizardPreloadedConfig() : base()
        {
        }
    }
}
