using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

public sealed class BackupVmReplyPayload
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}
