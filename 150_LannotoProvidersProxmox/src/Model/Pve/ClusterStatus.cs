/*
 * Typed view of one cluster status entry read from JSON, whose "type" string maps to one of the
 * two TypeEnum kinds, cluster or node. RenderTo flattens it into a dictionary keyed by C# property
 * name and then calls the base class.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve {
    public sealed class ClusterStatus : JsonModelObject {
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("type")]
        public LenientEnum<TypeEnum> Type { get; set; }
        [JsonPropertyName("ip")]
        public string Ip { get; set; }
        [JsonPropertyName("level")]
        public string Level { get; set; }
        [JsonPropertyName("local")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Local { get; set; }
        [JsonPropertyName("nodeid")]
        public long? Nodeid { get; set; }
        [JsonPropertyName("nodes")]
        public long? Nodes { get; set; }
        /// <summary>
        /// The three flags Local, Online and Quorate are each read through JsonBoolConverter and
        /// stay null when their key is absent.
        /// </summary>
        [JsonPropertyName("online")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Online { get; set; }
        [JsonPropertyName("quorate")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Quorate { get; set; }
        [JsonPropertyName("version")]
        public long? Version { get; set; }

        public override void RenderTo(IDictionary<string, object> props) {
            // Id, Name and Type are always written, null or not; the remaining properties go
            // through AddOptional.
            props["Id"] = Id;
            props["Name"] = Name;
            props["Type"] = Type;
            props.AddOptional("Ip", Ip);
            props.AddOptional("Level", Level);
            props.AddOptional("Local", Local);
            props.AddOptional("Nodeid", Nodeid);
            props.AddOptional("Nodes", Nodes);
            props.AddOptional("Online", Online);
            props.AddOptional("Quorate", Quorate);
            props.AddOptional("Version", Version);
            base.RenderTo(props);
        }

        /// <summary>
        /// JSON names come from the JsonStringEnumMemberName attributes, so "cluster" maps to
        /// Cluster and "node" to Node.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum TypeEnum {
            [JsonStringEnumMemberName("cluster")]
            Cluster = 0,
            [JsonStringEnumMemberName("node")]
            Node = 1,
        }
    }

}
