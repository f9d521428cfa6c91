/*
 * The reply to backup_cleanup, giving the backup's size under the JSON name backup-size-in-bytes.
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

public sealed class BackupCleanupReplyPayload
{
    [JsonPropertyName("backup-size-in-bytes")]
    public long BackupSizeInBytes { get; set; }
}
