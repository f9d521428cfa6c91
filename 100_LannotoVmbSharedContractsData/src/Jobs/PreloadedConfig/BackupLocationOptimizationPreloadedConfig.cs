/*
 * Preloaded configuration for backup location optimization. It supplies the store service details
 * and the backup location pool that the job works on, both as data members.
 */
using Lannoto.Vmb.SharedContracts.Data.CBT;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    public class BackupLocationOptimizationPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        [DataMember]
        public BackupLocationPool BackupLocationPool { get; set; }

        public BackupLocationOptimizationPreloadedConfig() : base()
        {
        }
    }
}
