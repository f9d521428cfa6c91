/*
 * The reply to backup_init, giving a version string under the JSON name vmb-version.
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

public sealed class BackupInitReplyPayload
{
    [JsonPropertyName("vmb-version")]
    public string VmbVersion { get; set; }
}
