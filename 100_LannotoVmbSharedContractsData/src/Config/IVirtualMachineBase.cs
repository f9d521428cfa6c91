/*
 * Extends the VM discovery identity with backup settings, an encryption key override, a host
 * label, the cached last node and an optional licence update date.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public interface IVirtualMachineBase : IVirtualMachineDiscoveryIdentifier
    {
        VirtualMachineBackupSettings BackupSettings { get; set; }
        string EncryptionKeyOverride { get; set; }
        string HostLabel { get; set; }
        string LastKnowNodeCache { get; set; }
        DateTime? LicenseLastUpdateDate { get; set; }
    }
}
