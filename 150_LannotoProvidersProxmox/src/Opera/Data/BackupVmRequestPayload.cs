using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// backup_vm: the VM's configuration text and, per drive name, where and how its data is
/// exported.
/// </summary>
public sealed class BackupVmRequestPayload
{
    [JsonPropertyName("vm-config")]
    public string VmConfig { get; set; }

    [JsonPropertyName("backup-volumes")]
    public Dictionary<string, PluginVolumeBackupInfo> BackupVolumes { get; set; }
}
