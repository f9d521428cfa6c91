using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// A sandbox restore reminder. The RestoreToHost members describe a configured host, and the
    /// RestoreToUnconfiguredHost members describe a host reached by address and credentials
    /// instead.
    /// </summary>
    [DataContract]
    public class SandboxRestoreSetting : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule BackupSchedule { get; set; }

        [DataMember]
        public string RestoreToHostId { get; set; }
        
        [DataMember]
        public string RestoreToHostName { get; set; }
        
        [DataMember]
        public string RestoreToHostLabel { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredHostAddress { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredHostLabel { get; set; }

        /// <summary>
        /// Used when restoring to an unconfigured vCenter
        /// Will be stored as Base64 encoded string due to messy data
        /// </summary>
        [DataMember]
        public string RestoreToUnconfiguredHostAuthToken { get; set; }

        /// <summary>
        /// Used when restoring to an unconfigured ESXi host to show the name
        /// Not to be confused with RestoreToUnconfiguredHostAddress which is the hosts username
        /// </summary>
        [DataMember]
        public string RestoreToUnconfiguredHostName { get; set; }

        /// <summary>
        /// Used when restoring to unconfigured ESXi host to ignore recommended datastores / auto selection on connect
        /// </summary>
        [DataMember]
        public string RestoreToDatastore { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredHostSsoAddress { get; set; }
        
        [DataMember]
        public string RestoreToUnconfiguredHostSsoCertificatePath { get; set; }

        [DataMember]
        public string RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword { get; set; }

        [DataMember]
        public bool RestoreToUnconfiguredHostSsoUseDefaultCertificate { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.Credential RestoreToUnconfiguredHostCredentials { get; set; }

        /// <summary>
        /// No default is set, so this is null unless a port list is supplied.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IEnumerable<int> RestoreToUnconfiguredHostPorts { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public String RestoreToLocation { get; set; }

        [DataMember]
        public SandboxRestoreType SandboxRestoreType { get; set; }

        /// <summary>
        /// A whole number of days. Being an int, it is not checked here for zero or negative
        /// values.
        /// </summary>
        [DataMember]
        public int AutoDelayDays { get; set; }
    }
}
