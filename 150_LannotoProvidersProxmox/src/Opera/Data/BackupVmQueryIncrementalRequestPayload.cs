using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// backup_vm_query_incremental: the volumes to back up, by drive name.
/// </summary>
public sealed class BackupVmQueryIncrementalRequestPayload
{
    [JsonPropertyName("volumes")]
    public Dictionary<string, PluginVolumeInfo> Volumes { get; set; }
}
