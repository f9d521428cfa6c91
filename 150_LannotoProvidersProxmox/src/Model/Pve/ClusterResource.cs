/*
 * Maps one entry of a cluster resource listing, read from JSON by property name, onto typed
 * properties and flattens it back into a dictionary. The JSON "type" string picks a TypeEnum
 * member through the wire names declared on the enum, wrapped in LenientEnum. Numeric fields are
 * nullable, so a key missing from the payload stays null instead of turning into zero. RenderTo
 * copies the properties into the caller's dictionary and then hands that same dictionary to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve {
    public sealed class ClusterResource : JsonModelObject {
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("type")]
        public LenientEnum<TypeEnum> Type { get; set; }
        [JsonPropertyName("cgroup-mode")]
        public long? CgroupMode { get; set; }
        [JsonPropertyName("content")]
        public string Content { get; set; }
        [JsonPropertyName("cpu")]
        public double? Cpu { get; set; }
        [JsonPropertyName("disk")]
        public long? Disk { get; set; }
        [JsonPropertyName("diskread")]
        public long? Diskread { get; set; }
        [JsonPropertyName("diskwrite")]
        public long? Diskwrite { get; set; }
        [JsonPropertyName("hastate")]
        public string Hastate { get; set; }
        [JsonPropertyName("level")]
        public string Level { get; set; }
        [JsonPropertyName("lock")]
        public string Lock { get; set; }
        [JsonPropertyName("maxcpu")]
        public double? Maxcpu { get; set; }
        [JsonPropertyName("maxdisk")]
        public long? Maxdisk { get; set; }
        [JsonPropertyName("maxmem")]
        public long? Maxmem { get; set; }
        [JsonPropertyName("mem")]
        public long? Mem { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("netin")]
        public long? Netin { get; set; }
        [JsonPropertyName("netout")]
        public long? Netout { get; set; }
        [JsonPropertyName("node")]
        public string Node { get; set; }
        [JsonPropertyName("plugintype")]
        public string Plugintype { get; set; }
        [JsonPropertyName("pool")]
        public string Pool { get; set; }
        [JsonPropertyName("status")]
        public string Status { get; set; }
        [JsonPropertyName("storage")]
        public string Storage { get; set; }
        [JsonPropertyName("tags")]
        public string Tags { get; set; }
        /// <summary>
        /// The "template" value is read through JsonBoolConverter instead of the serializer's
        /// default boolean handling, and stays null when the key is absent.
        /// </summary>
        [JsonPropertyName("template")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Template { get; set; }
        [JsonPropertyName("uptime")]
        public long? Uptime { get; set; }
        [JsonPropertyName("vmid")]
        public long? Vmid { get; set; }

        /// <summary>
        /// Keys use the C# property names, not the JSON names, so "maxcpu" in the payload becomes
        /// "Maxcpu" here.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // Id and Type are set with the indexer, so both keys are always written, even when
            // null, and any existing entry under the same key is replaced; every other property
            // goes through AddOptional.
            props["Id"] = Id;
            props["Type"] = Type;
            props.AddOptional("CgroupMode", CgroupMode);
            props.AddOptional("Content", Content);
            props.AddOptional("Cpu", Cpu);
            props.AddOptional("Disk", this.Disk);
            props.AddOptional("Diskread", Diskread);
            props.AddOptional("Diskwrite", Diskwrite);
            props.AddOptional("Hastate", Hastate);
            props.AddOptional("Level", Level);
            props.AddOptional("Lock", Lock);
            props.AddOptional("Maxcpu", Maxcpu);
            props.AddOptional("Maxdisk", Maxdisk);
            props.AddOptional("Maxmem", Maxmem);
            props.AddOptional("Mem", Mem);
            props.AddOptional("Name", Name);
            props.AddOptional("Netin", Netin);
            props.AddOptional("Netout", Netout);
            props.AddOptional("Node", Node);
            props.AddOptional("Plugintype", Plugintype);
            props.AddOptional("Pool", Pool);
            props.AddOptional("Status", Status);
            props.AddOptional("Storage", Storage);
            props.AddOptional("Tags", Tags);
            props.AddOptional("Template", Template);
            props.AddOptional("Uptime", Uptime);
            props.AddOptional("Vmid", Vmid);
            // The base call comes last, after all of this type's entries are already in the
            // dictionary.
            base.RenderTo(props);
        }

        /// <summary>
        /// Each member's JSON name comes from its JsonStringEnumMemberName attribute, so renaming a
        /// C# member leaves the wire form unchanged; the explicit numbers fix the integer values
        /// regardless of member order.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum TypeEnum {
            [JsonStringEnumMemberName("node")]
            Node = 0,
            [JsonStringEnumMemberName("storage")]
            Storage = 1,
            [JsonStringEnumMemberName("pool")]
            Pool = 2,
            [JsonStringEnumMemberName("qemu")]
            Qemu = 3,
            [JsonStringEnumMemberName("lxc")]
            Lxc = 4,
            [JsonStringEnumMemberName("openvz")]
            Openvz = 5,
            [JsonStringEnumMemberName("sdn")]
            Sdn = 6,
            [JsonStringEnumMemberName("network")]
            Network = 7,
        }
    }

}
