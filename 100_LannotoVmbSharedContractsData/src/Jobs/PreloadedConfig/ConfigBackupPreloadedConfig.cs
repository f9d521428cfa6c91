/*
 * Preloaded configuration for config backup jobs; it has no members beyond the type itself.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class ConfigBackupPreloadedConfig : BasePreloadedConfig
    {
        public ConfigBackupPreloadedConfig() : base()
        {
        }
    }
}
