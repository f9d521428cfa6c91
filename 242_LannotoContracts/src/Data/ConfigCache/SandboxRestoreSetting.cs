/*
 * Settings for a sandbox restore linked to a backup schedule. The target is either a host id and
 * datastore, or a full set of RestoreToUnconfiguredHost details: address, name, label, token, SSO
 * certificate settings, ports and credentials. It also holds comments, restore location, restore
 * type, test restore version and auto-delete days.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class SandboxRestoreSetting
    {
        [DataMember]
        public string SandboxRestoreSettingId { get; set; }
        /// <summary>
        /// This link is a plain string, while BackupSchedule also nests this object directly; this
        /// class does not keep the two links in step.
        /// </summary>
        [DataMember]
        public string BackupScheduleFk { get; set; }
        [DataMember]
        public string RestoreToHostId { get; set; }
        [DataMember]
        public string RestoreToDatastore { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostAddress { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostName { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostLabel { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostAuthToken { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostSsoAddress { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostSsoCertificatePath { get; set; }
        [DataMember]
        public string RestoreToUnconfiguredHostCertificatePrivateKeyPassword { get; set; }
        [DataMember]
        public bool RestoreToUnconfiguredHostSsoUseDefaultCertificate { get; set; }
        /// <summary>
        /// Ports come as one string here, unlike the List&lt;int&gt; on Host and Cluster; this
        /// class defines no format for them.
        /// </summary>
        [DataMember]
        public string RestoreToUnconfiguredHostPorts { get; set; }
        [DataMember]
        public Credential RestoreToUnconfiguredHostCredentials { get; set; }
        [DataMember]
        public string Comments { get; set; }
        [DataMember]
        public string RestoreToLocation { get; set; }
        [DataMember]
        public SandboxRestoreType SandboxRestoreType { get; set; }
        [DataMember]
        public int TestRestoreVersion { get; set; }
        [DataMember]
        public int AutoDeleteDays { get; set; }
    }
}
