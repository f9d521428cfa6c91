/*
 * Preloaded configuration for AOS config backup jobs. It declares no members, so the type itself
 * is all that is sent.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class AOSConfigBackupPreloadedConfig : BasePreloadedConfig
    {
        public AOSConfigBackupPreloadedConfig() : base()
        {
        }
    }
}
