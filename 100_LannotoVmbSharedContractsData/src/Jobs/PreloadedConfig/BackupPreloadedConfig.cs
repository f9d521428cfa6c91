/*
 * Bundles the configuration a backup job needs before it starts: host and VM, the primary,
 * secondary and replication location pools, license details, a download id, the encryption and
 * offsite encryption keys, reset flags, diagnostic and error report settings, store service
 * details, guest credentials and whether CDP was enabled on the location before.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class BackupPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public HostBase HostMachine { get; set; }

        [DataMember]
        public VirtualMachineBase VirtualMachine { get; set; }

        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember]
        public List<BackupLocationPool> SecondaryRepositoryPools { get; set; }

        [DataMember]
        public BackupLocationPool ReplicationRepositoryPool { get; set; }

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
        public SblStoreServiceDetails SblStoreServiceDetails { get; set; }

        [DataMember]
        public VmwareGuestCredential GuestCredentials { get; set; }

        [DataMember]
        public bool CdpEnabledOnBackupLocationInPast { get; set; }

        /// <summary>
        /// Defaults for objects built in code: diagnostic data and auto error reports switched off,
        /// contact details empty rather than null, and an empty reset flag list. Deserialized
        /// copies do not run this constructor and take their values from the message.
        /// </summary>
        public BackupPreloadedConfig() : base()
        {
            SubmitDiagnosticData = false;
            SendAutoErrorReport = false;
            ContactDetails = "";
            ResetFlags = new List<ResetFlag>();
        }
    }
}
