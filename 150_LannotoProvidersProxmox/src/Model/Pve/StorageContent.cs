/*
 * Typed entry for one stored volume read from JSON, flattened by RenderTo into a dictionary keyed
 * by C# property name before the base class runs. Format, Size and Volid are always written; the
 * rest go through AddOptional.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve {
    public sealed class StorageContent : JsonModelObject {
        [JsonPropertyName("format")]
        public string Format { get; set; }
        /// <summary>
        /// Non-nullable, so a payload without "size" leaves 0 here rather than null, and that 0 is
        /// still written by RenderTo.
        /// </summary>
        [JsonPropertyName("size")]
        public long Size { get; set; }
        [JsonPropertyName("volid")]
        public string Volid { get; set; }
        /// <summary>
        /// Read through JsonLongConverter rather than the serializer's default number handling.
        /// </summary>
        [JsonPropertyName("ctime")]
        [JsonConverter(typeof(JsonLongConverter))]
        public long? Ctime { get; set; }
        [JsonPropertyName("encrypted")]
        public string Encrypted { get; set; }
        [JsonPropertyName("notes")]
        public string Notes { get; set; }
        [JsonPropertyName("parent")]
        public string Parent { get; set; }
        [JsonPropertyName("protected")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Protected { get; set; }
        [JsonPropertyName("used")]
        public long? Used { get; set; }
        /// <summary>
        /// Typed as object, so System.Text.Json keeps whatever JSON it finds here as a JsonElement
        /// instead of a typed model.
        /// </summary>
        [JsonPropertyName("verification")]
        public object Verification { get; set; }
        [JsonPropertyName("vmid")]
        public long? Vmid { get; set; }

        public override void RenderTo(IDictionary<string, object> props) {
            props["Format"] = Format;
            props["Size"] = Size;
            props["Volid"] = Volid;
            props.AddOptional("Ctime", Ctime);
            props.AddOptional("Encrypted", Encrypted);
            props.AddOptional("Notes", Notes);
            props.AddOptional("Parent", Parent);
            props.AddOptional("Protected", Protected);
            props.AddOptional("Used", Used);
            props.AddOptional("Verification", Verification);
            props.AddOptional("Vmid", Vmid);
            base.RenderTo(props);
        }
    }

}
