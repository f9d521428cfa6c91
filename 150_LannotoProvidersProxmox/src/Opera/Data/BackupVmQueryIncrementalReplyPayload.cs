using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// Per drive name, "new" (start a new change bitmap) or "use" (continue the existing one). Left
/// null when incremental backup is off.
/// </summary>
public sealed class BackupVmQueryIncrementalReplyPayload
{
    [JsonPropertyName("bitmap-actions")]
    public Dictionary<string, string> BitmapActions { get; set; }
}
