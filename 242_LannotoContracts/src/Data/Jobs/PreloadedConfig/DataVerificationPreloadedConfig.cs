/*
 * Preloaded data for data verification jobs: dedup service details, a backup location pool and a
 * OneBackupTaken flag, all serialized.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class DataVerificationPreloadedConfig : BasePreloadedConfig {
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
        [DataMember]
        public BackupLocationPool BackupLocationPool { get; set; }
        [DataMember]
        public bool OneBackupTaken { get; set; }
    }
}
