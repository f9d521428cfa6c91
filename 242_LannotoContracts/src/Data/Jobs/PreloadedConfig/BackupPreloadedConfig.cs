/*
 * Carries configuration preloaded for a backup job: host, VM, license, download id, encryption
 * keys, reset flags, diagnostics and error-report settings, contact details, dedup service details
 * and guest credentials.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using Licensing;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class BackupPreloadedConfig : BasePreloadedConfig {

        [DataMember]
        public Host HostMachine { get; set; }
        [DataMember]
        public VirtualMachine VirtualMachine { get; set; }
        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }
        [DataMember]
        public string DownloadId { get; set; }
        [DataMember]
        public string EncryptionKey { get; set; }
        [DataMember]
        public string OffsiteEncryptionKey { get; set; }
        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }
        [DataMember]
        public bool SubmitDiagnosticData { get; set; }
        [DataMember]
        public bool SendAutoErrorReport { get; set; }
        [DataMember]
        public string ContactDetails { get; set; }
        [DataMember]
        public DedupService DedupServiceDetails { get; set; }
        [DataMember]
        public VmwareGuestCredential GuestCredentials { get; set; }

        /// <summary>
        /// Defaults diagnostics and error reports off, contact details to an empty string and
        /// ResetFlags to an empty list; deserialization skips the constructor, so a payload without
        /// ResetFlags leaves it null.
        /// </summary>
        public BackupPreloadedConfig() {
            SubmitDiagnosticData = false;
            SendAutoErrorReport = false;
            ContactDetails = "";
            ResetFlags = new List<ResetFlag>();
        }

    }
}
