/*
 * Contract that host records implement. It covers connection details (address, ports, credentials,
 * token and SSO settings), identity, accessibility and environment status, and per-host
 * concurrency limits. It uses HostOperatingSystemType from HostManagement and declares IsLocalHost
 * as its only method.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public interface IHost
    {
        string AuthenticationToken { get; set; }
        bool AutoBackupAllVms { get; set; }
        string ClusterId { get; set; }
        Credential Credentials { get; set; }
        string EncryptionKeyOverride { get; set; }
        string ExternalIdentifier { get; set; }
        string HardwareId { get; set; }
        bool HasConnectedLocations { get; set; }
        HostAccessibilityStatus HostAccessibiltyStatus { get; set; }
        string HostAddress { get; set; }
        HostEnvironmentStatus HostEnvironmentStatus { get; set; }
        string HostLabel { get; set; }
        string HostName { get; set; }
        HostOperatingSystemType HostOperatingSystemType { get; set; }
        IEnumerable<int> HostPorts { get; set; }
        HostType HostType { get; set; }
        string ID { get; set; }
        /// <summary>
        /// Nullable, so null is a third state apart from true and false, and callers need to check
        /// HasValue before reading Value.
        /// </summary>
        bool? IsAzureStackHci { get; set; }
        string LicenseKeyId { get; set; }
        string ManagedByBackupAgentId { get; set; }
        /// <summary>
        /// The interface sets no range for either concurrency limit, so any bounds on zero or
        /// negative values come from implementers.
        /// </summary>
        int MaxConcurrency { get; set; }
        int MaxOffsiteConcurrency { get; set; }
        bool Removed { get; set; }
        bool RestoreOnly { get; set; }
        string SsoAddress { get; set; }
        string SsoCertificatePath { get; set; }
        string SsoCertificatePrivateKeyPassword { get; set; }
        bool SsoUseDefaultCertificate { get; set; }
        bool UseManagementServerConnection { get; set; }
        string Version { get; set; }
        string FleecingStorage { get; set; }

        /// <summary>
        /// The interface only declares this check; each implementation decides how a host counts as
        /// local.
        /// </summary>
        bool IsLocalHost();
    }
}
