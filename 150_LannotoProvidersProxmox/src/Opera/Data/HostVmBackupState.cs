using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Proxmox.Opera.Data;

/// <summary>
/// The state file kept on the host beside the backups of one VM: the volumes and bitmap actions
/// of the last backup and that backup's version (UTC).
/// </summary>
public sealed class HostVmBackupState : IRenderableAsProperties
{
    [JsonPropertyName("volumes")]
    public Dictionary<string, PluginVolumeInfo> Volumes { get; set; } = new Dictionary<string, PluginVolumeInfo>();

    [JsonPropertyName("bitmap-actions")]
    public Dictionary<string, string> BitmapActions { get; set; } = new Dictionary<string, string>();

    [JsonPropertyName("last-version")]
    public DateTime? LastVersion { get; set; }

    public static HostVmBackupState Deserialize(string json)
    {
        return JsonSerializer.Deserialize<HostVmBackupState>(json) ?? throw new InvalidDataException("Empty backup state");
    }

    public string Serialize()
    {
        return JsonSerializer.Serialize(this);
    }

    public void RenderTo(IDictionary<string, object> props)
    {
        props["Volumes"] = Volumes;
        props["BitmapActions"] = BitmapActions;
        props["LastVersion"] = LastVersion;
    }
}
