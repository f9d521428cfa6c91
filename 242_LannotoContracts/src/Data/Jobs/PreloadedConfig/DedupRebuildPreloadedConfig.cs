/*
 * Preloaded config for dedup rebuild jobs, carrying only the dedup service details.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class DedupRebuildPreloadedConfig : BasePreloadedConfig {
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
    }
}
