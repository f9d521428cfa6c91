/*
 * Holds the attributes of one storage volume as read from JSON and copies them into a property
 * bag. Format, Path, Size and Used are always written, with Size and Used reading as 0 when their
 * keys are absent since they are not nullable; Notes and Protected go through AddOptional, and
 * Protected is read through JsonBoolConverter.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve
{
    public sealed class VolumeAttributes : JsonModelObject
    {
        [JsonPropertyName("format")]
        public string Format { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("used")]
        public long Used { get; set; }

        [JsonPropertyName("notes")]
        public string Notes { get; set; }

        [JsonPropertyName("protected")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Protected { get; set; }

        public override void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Format)] = Format;
            props[nameof(Path)] = Path;
            props[nameof(Size)] = Size;
            props[nameof(Used)] = Used;
            props.AddOptional(nameof(Notes), Notes);
            props.AddOptional(nameof(Protected), Protected);
            base.RenderTo(props);
        }
    }
}
