/*
 * Holds one hypervisor host record as a data contract: address and label, host and OS kind,
 * credentials by CredentialsId or inline, the owning cluster through ClusterId, status flags and
 * per-host concurrency limits. Besides plain properties it computes a concurrency default from the
 * host kind and checks whether the stored HostAddress names the local machine.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.Config.DatabaseMappings
{
    [DataContract]
    public class HostDei
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string HostSsoAddress { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public IEnumerable<int> HostPorts { get; set; }

        [DataMember]
        public Vmb.SharedContracts.Data.Config.HostType HostType { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }

        [DataMember]
        public string CredentialsId { get; set; }

		[DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }
		
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public bool AutoBackupAllVms { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public HostAccessibilityStatus AccessibilityStatus { get; set; }

        [DataMember]
        public bool Removed { get; set; }

        /// <summary>
        /// Null means no explicit limit has been stored, and the getter then derives one from
        /// HostType.
        /// </summary>
        private int? _maxConcurrency;
        [DataMember]
        public int MaxConcurrency
        {
            // Reading never yields null: an unset value falls back to
            // HostBase.GetDefaultConcurrency for the current HostType, so changing HostType
            // changes the result until a value is assigned. Serializing writes whatever the getter
            // returns, so after a round trip the default comes back as an explicit value.
            get { return _maxConcurrency ?? HostBase.GetDefaultConcurrency(HostType); }
            set { _maxConcurrency = value; }
        }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public bool RestoreOnly { get; set; }

        [DataMember]
        public bool? IsAzureStackHci { get; set; }

        /// <summary>
        /// The initializer gives 1 to instances created with new.
        /// </summary>
        [DataMember]
        public int MaxOffsiteConcurrency { get; set; } = 1;

        [DataMember]
        public string ProxmoxFilePath { get; set; }

        [DataMember]
        public string FleecingStorage { get; set; }

        public bool IsLocalHost()
        {
            // Matches only the literal forms LOCALHOST in any case and 127.0.0.1. HostAddress must
            // be non-null, or the Equals call throws.
            return HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
