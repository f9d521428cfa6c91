using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// backup_cleanup: whether the host finished its side, with its error when not.
/// </summary>
public sealed class BackupCleanupRequestPayload
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("info")]
    public CleanupInfo Info { get; set; }

    public sealed class CleanupInfo
    {
        [JsonPropertyName("error")]
        public string Error { get; set; }
    }
}
