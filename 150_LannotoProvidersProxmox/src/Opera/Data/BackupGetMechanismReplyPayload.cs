using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// backup_get_mechanism: how the host hands the disks over ("nbd").
/// </summary>
public sealed class BackupGetMechanismReplyPayload
{
    [JsonPropertyName("mechanism")]
    public string Mechanism { get; set; }
}
