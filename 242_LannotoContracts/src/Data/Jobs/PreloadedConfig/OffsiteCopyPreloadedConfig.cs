/*
 * Preloaded config for offsite copy jobs: host, license, VM, dedup service details, encryption key
 * and reset flags.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using Licensing;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class OffsiteCopyPreloadedConfig : BasePreloadedConfig {

        [DataMember]
        public Host HostMachine { get; set; }
        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }
        [DataMember]
        public VirtualMachine VirtualMachine { get; set; }
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
        [DataMember]
        public string EncryptionKey { get; set; }
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }

        /// <summary>
        /// Starts ResetFlags empty; deserialized instances bypass this and keep whatever the
        /// payload held.
        /// </summary>
        public OffsiteCopyPreloadedConfig() {
            ResetFlags = new List<ResetFlag>();
        }

    }
}
