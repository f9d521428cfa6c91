/*
 * Serializable record of one host in the configuration cache. It covers identity and addresses,
 * host and operating system types, a nested credential, pool, cluster and license references,
 * concurrency limits and accessibility status.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class Host
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public string HostSsoAddress { get; set; }
        /// <summary>
        /// Ports are a List&lt;int&gt; here, while SandboxRestoreSetting keeps the ports of its
        /// target host in a single string.
        /// </summary>
        [DataMember]
        public List<int> HostPorts { get; set; }
        [DataMember]
        public bool AutoBackupAllVms { get; set; }
        [DataMember]
        public string EncryptionKeyOverride { get; set; }
        [DataMember]
        public string AuthenticationToken { get; set; }
        /// <summary>
        /// Credential is nested by value. The pool, cluster and license members below are plain
        /// strings, and this class never checks them against the lists in ConfigCacheDatabase.
        /// </summary>
        [DataMember]
        public Credential Credential { get; set; }
        [DataMember]
        public string PrimaryBackupLocationPoolFk { get; set; }
        [DataMember]
        public string SecondaryBackupLocationPoolFk { get; set; }
        [DataMember]
        public string ClusterFk { get; set; }
        [DataMember]
        public string LicenseKeyFk { get; set; }
        [DataMember]
        public string HardwareId { get; set; }
        [DataMember]
        public string ExternalIdentifier { get; set; }
        [DataMember]
        public bool UseManagementServerConnection { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public HostAccessibilityStatus AccessibilityStatus { get; set; }
        /// <summary>
        /// Removed is only a flag; setting it does not take the host out of
        /// ConfigCacheDatabase.Host.
        /// </summary>
        [DataMember]
        public bool Removed { get; set; }
        [DataMember]
        public bool IsAzureStackHci { get; set; }
        /// <summary>
        /// No range is enforced on either limit, and a member absent from the payload deserializes
        /// as 0.
        /// </summary>
        [DataMember]
        public int MaxConcurrency { get; set; }
        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }
        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }
        [DataMember]
        public string ManagedByBackupAgentId { get; set; }
        [DataMember]
        public string FleecingStorage { get; set; }
    }
}
