/*
 * Derives from the BasePreloadedConfig in the shared contracts namespace, not this one, and
 * carries dedup service details plus that namespace's backup location pool.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using System.Runtime.Serialization;

    public class RdfOptimizationPreloadedConfig : Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig.BasePreloadedConfig {
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool BackupLocationPool { get; set; }
    }
}
