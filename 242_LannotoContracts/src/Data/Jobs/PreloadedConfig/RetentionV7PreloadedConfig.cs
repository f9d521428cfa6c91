/*
 * Preloaded config for RetentionV7 jobs: dedup service details and a backup location pool.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class RetentionV7PreloadedConfig : BasePreloadedConfig {
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
        [DataMember]
        public BackupLocationPool BackupLocationPool { get; set; }
    }
}
