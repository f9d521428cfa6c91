/*
 * Holds the status of one VM as read from JSON, with each property bound to its lower-case or
 * hyphenated JSON name, and copies it into a property bag. Nullable properties stay null when
 * their JSON key is absent; Vmid is a plain long and reads as 0 in that case. RenderTo writes Ha,
 * Status and Vmid directly and passes every other property through AddOptional, then lets the base
 * class add its own entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve
{
    public sealed class VmStatus : JsonModelObject
    {
        /// <summary>
        /// Typed object, so System.Text.Json keeps whatever JSON value arrives, as a JsonElement,
        /// without interpreting it.
        /// </summary>
        [JsonPropertyName("ha")]
        public object Ha { get; set; }

        /// <summary>
        /// Wraps StatusEnum, whose wire names are set on its members below.
        /// </summary>
        [JsonPropertyName("status")]
        public LenientEnum<StatusEnum> Status { get; set; }

        [JsonPropertyName("vmid")]
        public long Vmid { get; set; }

        /// <summary>
        /// Read through JsonBoolConverter rather than the serializer's built-in bool handling;
        /// Spice and Template use the same converter.
        /// </summary>
        [JsonPropertyName("agent")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Agent { get; set; }

        /// <summary>
        /// Nullable, unlike Status, so an absent clipboard key leaves it null.
        /// </summary>
        [JsonPropertyName("clipboard")]
        public LenientEnum<ClipboardEnum>? Clipboard { get; set; }

        [JsonPropertyName("cpus")]
        public double? Cpus { get; set; }

        [JsonPropertyName("diskread")]
        public long? Diskread { get; set; }

        [JsonPropertyName("diskwrite")]
        public long? Diskwrite { get; set; }

        [JsonPropertyName("lock")]
        public string Lock { get; set; }

        [JsonPropertyName("maxdisk")]
        public long? Maxdisk { get; set; }

        [JsonPropertyName("maxmem")]
        public long? Maxmem { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("netin")]
        public long? Netin { get; set; }

        [JsonPropertyName("netout")]
        public long? Netout { get; set; }

        [JsonPropertyName("pid")]
        public long? Pid { get; set; }
        [JsonPropertyName("qmpstatus")]
        public string Qmpstatus { get; set; }

        [JsonPropertyName("running-machine")]
        public string RunningMachine { get; set; }

        [JsonPropertyName("running-qemu")]
        public string RunningQemu { get; set; }

        [JsonPropertyName("spice")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Spice { get; set; }

        [JsonPropertyName("tags")]
        public string Tags { get; set; }

        [JsonPropertyName("template")]
        [JsonConverter(typeof(JsonBoolConverter))]
        public bool? Template { get; set; }

        [JsonPropertyName("uptime")]
        public long? Uptime { get; set; }

        public override void RenderTo(IDictionary<string, object> props)
        {
            // These three are written even when null or default, so consumers always find the
            // keys.
            props[nameof(Ha)] = Ha;
            props[nameof(Status)] = Status;
            props[nameof(Vmid)] = Vmid;
            props.AddOptional(nameof(Agent), Agent);
            props.AddOptional(nameof(Clipboard), Clipboard);
            props.AddOptional(nameof(Cpus), Cpus);
            props.AddOptional(nameof(Diskread), Diskread);
            props.AddOptional(nameof(Diskwrite), Diskwrite);
            props.AddOptional(nameof(Lock), Lock);
            props.AddOptional(nameof(Maxdisk), Maxdisk);
            props.AddOptional(nameof(Maxmem), Maxmem);
            props.AddOptional(nameof(Name), Name);
            props.AddOptional(nameof(Netin), Netin);
            props.AddOptional(nameof(Netout), Netout);
            props.AddOptional(nameof(Pid), Pid);
            props.AddOptional(nameof(Qmpstatus), Qmpstatus);
            props.AddOptional(nameof(RunningMachine), RunningMachine);
            props.AddOptional(nameof(RunningQemu), RunningQemu);
            props.AddOptional(nameof(Spice), Spice);
            props.AddOptional(nameof(Tags), Tags);
            props.AddOptional(nameof(Template), Template);
            props.AddOptional(nameof(Uptime), Uptime);
            // Called last, after this class's entries are in place.
            base.RenderTo(props);
        }

        /// <summary>
        /// JsonStringEnumConverter with JsonStringEnumMemberName maps the JSON strings "stopped"
        /// and "running" to these members instead of the member names.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum StatusEnum
        {
            [JsonStringEnumMemberName("stopped")]
            Stopped,
            [JsonStringEnumMemberName("running")]
            Running,
        }

        /// <summary>
        /// Only "vnc" has a member, so the converter maps no other clipboard string.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum ClipboardEnum
        {
            [JsonStringEnumMemberName("vnc")]
            Vnc,
        }
    }
}
