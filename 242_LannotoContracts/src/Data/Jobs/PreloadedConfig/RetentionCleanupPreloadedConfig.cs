/*
 * Preloaded config for retention cleanup jobs, holding only dedup service details.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class RetentionCleanupPreloadedConfig : BasePreloadedConfig {
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
    }
}
