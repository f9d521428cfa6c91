/*
 * Serializable host record that holds two sets of connection details, one for the hypervisor and
 * one for a management server. UseManagementServerConnection chooses which set the forwarding
 * properties such as HostAddress and Credentials read. Only the two detail objects are serialized;
 * the forwarding properties carry IgnoreDataMember and store nothing themselves. FleecingStorage
 * and MaxConcurrency fall back to per-host-type defaults while unset, and the concurrency defaults
 * live in one static table that GetDefaultConcurrency also reads.
 */
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// KnownType lets a Host instance be serialized and deserialized where a HostBase is declared.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Host))]
    public class HostBase : IHost, IIdentifiable
    {
        /// <summary>
        /// Used only by the FleecingStorage getter, as the fallback for Proxmox hosts.
        /// </summary>
        [IgnoreDataMember]
        public const string DefaultFleecingStorage = "local-lvm";
        [IgnoreDataMember]
        public const int DefaultMaxOffsiteConcurrency = 1;
        
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public HostEnvironmentStatus HostEnvironmentStatus { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        // The standalone ESXi host's label behind a management server; empty tests the management
        // server itself (as the offsite server's UI service (264) reads it).
        [DataMember]
        public string StandaloneHostLabel { get; set; }

        /// <summary>
        /// Each forwarding property reads from ManagementServerConnectionDetails when
        /// UseManagementServerConnection is true and from HypervisorConnectionDetails otherwise.
        /// Flipping the flag therefore changes what every getter returns without copying any data.
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<int> HostPorts
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.HostPorts
                    : HypervisorConnectionDetails.HostPorts;
            }
            set
            {
                // Writes reach only the hypervisor details. In management-server mode the setter
                // throws, so management-server values must be set on
                // ManagementServerConnectionDetails directly. The same check guards every
                // forwarding setter below.
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.HostPorts = value;
            }
        }
        [IgnoreDataMember]
        public string HostAddress
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.HostAddress
                    : HypervisorConnectionDetails.HostAddress;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.HostAddress = value;
            }
        }
        [IgnoreDataMember]
        public string SsoAddress
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.SsoAddress
                    : HypervisorConnectionDetails.SsoAddress;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.SsoAddress = value;
            }
        }
        [IgnoreDataMember]
        public Credential Credentials
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.Credentials
                    : HypervisorConnectionDetails.Credentials;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.Credentials = value;
            }
        }
        [IgnoreDataMember]
        public string SsoCertificatePath
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.SsoCertificatePath
                    : HypervisorConnectionDetails.SsoCertificatePath;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.SsoCertificatePath = value;
            }
        }
        [IgnoreDataMember]
        public string SsoCertificatePrivateKeyPassword
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.SsoCertificatePrivateKeyPassword
                    : HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.SsoCertificatePrivateKeyPassword = value;
            }
        }
        [IgnoreDataMember]
        public bool SsoUseDefaultCertificate
        {
            get
            {
                return UseManagementServerConnection
                    ? ManagementServerConnectionDetails.SsoUseDefaultCertificate
                    : HypervisorConnectionDetails.SsoUseDefaultCertificate;
            }
            set
            {
                if (UseManagementServerConnection)
                    throw new Exception("ALTERR_VMW_STUB");

                HypervisorConnectionDetails.SsoUseDefaultCertificate = value;
            }
        }
        [DataMember]
        public bool AutoBackupAllVms { get; set; }
        [DataMember]
        public string EncryptionKeyOverride { get; set; }
        [DataMember]
        public string AuthenticationToken { get; set; }
        [DataMember]
        public string LicenseKeyId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public bool HasConnectedLocations { get; set; }
        [DataMember]
        public string HardwareId { get; set; }
        [DataMember]
        public string ExternalIdentifier { get; set; }
        [DataMember]
        public bool UseManagementServerConnection { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public HostAccessibilityStatus HostAccessibiltyStatus { get; set; }
        [DataMember]
        public bool Removed { get; set; }

        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public HostConnectionDetails HypervisorConnectionDetails { get; set; }

        [DataMember]
        public HostConnectionDetails ManagementServerConnectionDetails { get; set; }
        
        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }
        
        [DataMember]
        public bool RestoreOnly { get; set; }

        [DataMember]
        public bool? IsAzureStackHci { get; set; }
        
        [DataMember]
        public string FleecingStorage
        {
            // A null backing field means unset: a Proxmox host then reports DefaultFleecingStorage
            // and any other host type reports null. A value that has been set, even an empty
            // string, is returned as is, and setting null restores the default. Serialization
            // reads this getter, so the default is written out and a deserialized copy holds it as
            // an explicit value.
            get => _fleecingStorage == null ? HostType == HostType.Proxmox ? DefaultFleecingStorage : null : _fleecingStorage;
            set => _fleecingStorage = value;
        }

        [DataMember]
        public int MaxConcurrency
        {
            // If no value has been set, the per-type default is used. For example, an unset
            // Proxmox host returns 1 and an unset VmWare host returns 4. A HostType missing from
            // the table uses the Unknown entry.
            get => _maxConcurrency ?? (DefaultMaxConcurrency.TryGetValue(HostType, out var defaultConcurrency) ? defaultConcurrency : DefaultMaxConcurrency[HostType.Unknown]);
            // Any assigned int, 0 included, pins the value, and because the property is an int the
            // per-type default cannot be restored through it. As with FleecingStorage,
            // serialization writes the getter's result, so a default becomes explicit after a
            // round trip.
            set => _maxConcurrency = value;
        }

        /// <summary>
        /// Null in either field marks its property as unset, which is what lets the type-based
        /// defaults apply.
        /// </summary>
        private string _fleecingStorage;
        private int? _maxConcurrency;

        public HostBase()
        {
            this.UseManagementServerConnection = false;
            this.Removed = false;
            this.HostOperatingSystemType = HostOperatingSystemType.Unknown;
            RestoreOnly = false;
            
            // Both detail objects are created so a new instance can read the forwarding properties
            // and use the hypervisor setters. DataContractSerializer does not run constructors, so
            // a deserialized host gets these members only from the serialized data.
            HypervisorConnectionDetails = new HostConnectionDetails();
            ManagementServerConnectionDetails = new HostConnectionDetails();
        }

        public bool IsLocalHost()
        {
            // HostAddress goes through the connection switch, so in management-server mode this
            // tests the management-server address. The match is a case-insensitive comparison
            // against the two literal loopback forms.
            return HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Default concurrency per host type. MaxConcurrency and GetDefaultConcurrency use the
        /// Unknown entry for a missing type.
        /// </summary>
        [IgnoreDataMember]
        private static readonly Dictionary<HostType, int> DefaultMaxConcurrency = new Dictionary<HostType, int>
        {
            {HostType.HyperV, 4}, {HostType.VmWare, 4}, {HostType.Proxmox, 1}, {HostType.Unknown, 4}
        };

        /// <summary>
        /// A type that is not in the table gets the Unknown entry.
        /// </summary>
        public static int GetDefaultConcurrency(HostType type)
        {
            // This is the same lookup as the MaxConcurrency getter, so
            // GetDefaultConcurrency(HostType.Proxmox) returns 1, matching what an unset Proxmox
            // host reports.
            return DefaultMaxConcurrency.TryGetValue(type, out var defaultConcurrency) ? defaultConcurrency : DefaultMaxConcurrency[HostType.Unknown];
        }
    }
}
