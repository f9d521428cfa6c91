using System;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// backup_init: the VM and the storage the host backs up to, and the plugin's version.
/// </summary>
public sealed class BackupInitRequestPayload
{
    [JsonPropertyName("vmid")]
    public string VmId { get; set; }

    [JsonPropertyName("storage")]
    public string Storage { get; set; }

    [JsonPropertyName("storage-path")]
    public string StoragePath { get; set; }

    [JsonPropertyName("backup-provider-plugin-version")]
    public Version BackupProviderPluginVersion { get; set; }
}
