/*
 * Host is a serializable description of a hypervisor host: its primary and secondary repository
 * pools, subscribed schedules, virtual machines and cluster. Its constructor fills every
 * collection and connection-details object it assigns, so a new instance can be used without null
 * checks on those members. Two static helpers stand apart from instance state. One projects any
 * HostBase into a BackupLocationParentHost, rebuilding its credential. The other turns a
 * failed-connection reason into an accessibility status. HostConnectionDetails groups the address,
 * ports, credential and SSO certificate settings used for one connection.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class Host : HostBase, DataBehaviors.IIdentifiable
    {
        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember]
        public BackupLocationPool SecondaryRepositoryPool { get; set; }

        [DataMember]
        public List<BackupSchedule> SubscribedSchedules { get; set; }

        [DataMember]
        public List<VirtualMachine> VirtualMachines { get; set; }

        [DataMember]
        public HostCluster Cluster { get; set; }

        /// <summary>
        /// Sets defaults for both the inherited members and this class's members: one offsite
        /// transfer at a time, an Unknown operating system type, and both connection flags off.
        /// </summary>
        public Host()
        {
            UseManagementServerConnection = false;
            Removed = false;
            PrimaryRepositoryPool = new BackupLocationPool();
            SecondaryRepositoryPool = new BackupLocationPool();
            SubscribedSchedules = new List<BackupSchedule>();
            VirtualMachines = new List<VirtualMachine>();
            HypervisorConnectionDetails = new HostConnectionDetails();
            ManagementServerConnectionDetails = new HostConnectionDetails();
            MaxOffsiteConcurrency = 1;
            HostOperatingSystemType = HostOperatingSystemType.Unknown;
            RestoreOnly = false;
        }

        /// <summary>
        /// Builds fresh credential objects instead of reusing the source instance. A user-account
        /// copy always gets HashType.NoHash and 0 iterations, whatever the source used. Any
        /// credential type other than UserAccount or Network, and a null credential, leave
        /// Credentials null. HostPorts is copied into a new list, and null stays null. A null host
        /// throws NullReferenceException on the first property access.
        /// </summary>
        public static BackupLocationParentHost CopyAsBackupLocationParentHost(HostBase host)
        {
            Credential copiedHostCredentials = null;
            if (host.Credentials != null)
            {
                if (host.Credentials.CredentialType == CredentialTypes.UserAccount)
                {
                    // The cast relies on CredentialType matching the runtime type. A mismatch
                    // throws InvalidCastException.
                    var cred = (UserAccountCredential)host.Credentials;
                    copiedHostCredentials = new UserAccountCredential(host.Credentials.ID, cred.Username,
                        cred.Password, HashType.NoHash, 0);
                }
                else if (host.Credentials.CredentialType == CredentialTypes.Network)
                {
                    var cred = (NetworkCredential)host.Credentials;
                    copiedHostCredentials = new NetworkCredential(host.Credentials.ID, cred.Username, cred.Password,
                        cred.Domain);
                }
            }

            return new BackupLocationParentHost
            {
                ID = host.ID,
                HostAddress = host.HostAddress,
                HostLabel = host.HostLabel,
                HostName = host.HostName,
                HostPorts = host.HostPorts == null ? null : host.HostPorts.ToList(),
                HostType = host.HostType,
                Credentials = copiedHostCredentials,
                AuthenticationToken = host.AuthenticationToken,
                ManagedByBackupAgentId = host.ManagedByBackupAgentId,
            };
        }

        /// <summary>
        /// Several failures collapse into one status. For example, NoResponse, Error and
        /// FailedAuthentication all yield InstallRequired. Any value not listed falls to Unknown.
        /// </summary>
        public static HostAccessibilityStatus MapFailedHostConnectionReasonToAccessibilityStatus(FailedHostConnectionReason reason)
        {
            switch (reason)
            {
                case FailedHostConnectionReason.NoResponse:
                case FailedHostConnectionReason.Error:
                case FailedHostConnectionReason.FailedAuthentication:
                    return HostAccessibilityStatus.InstallRequired;

                case FailedHostConnectionReason.HypervisorAgentVersionIncompatible:
                    return HostAccessibilityStatus.UpdateRequired;

                case FailedHostConnectionReason.None:
                    return HostAccessibilityStatus.Connected;

                case FailedHostConnectionReason.HostVersionIncompatible:
                    return HostAccessibilityStatus.Disconnected;

                default:
                    return HostAccessibilityStatus.Unknown;
            }
        }
    }

    [DataContract]
    public class HostConnectionDetails
    {
        [DataMember]
        public IEnumerable<int> HostPorts { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string SsoAddress { get; set; }

        [DataMember]
        public Credential Credentials { get; set; }

        [DataMember]
        public string SsoCertificatePath { get; set; }

        [DataMember]
        public string SsoCertificatePrivateKeyPassword { get; set; }

        [DataMember]
        public bool SsoUseDefaultCertificate { get; set; }
    }
}
