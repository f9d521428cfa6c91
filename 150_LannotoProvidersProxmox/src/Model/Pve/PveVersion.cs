/*
 * Typed version report read from JSON: Release, Repoid and Version stay plain strings, and the
 * optional "console" value maps to ConsoleEnum. RenderTo flattens it into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve {
    public sealed class PveVersion : JsonModelObject {
        [JsonPropertyName("release")]
        public string Release { get; set; }
        [JsonPropertyName("repoid")]
        public string Repoid { get; set; }
        [JsonPropertyName("version")]
        public string Version { get; set; }
        /// <summary>
        /// Declared nullable, so a payload without "console" leaves it null; it is then handed to
        /// AddOptional rather than written directly.
        /// </summary>
        [JsonPropertyName("console")]
        public LenientEnum<ConsoleEnum>? Console { get; set; }

        public override void RenderTo(IDictionary<string, object> props) {
            props["Release"] = Release;
            props["Repoid"] = Repoid;
            props["Version"] = Version;
            props.AddOptional("Console", Console);
            base.RenderTo(props);
        }

        /// <summary>
        /// Wire names such as "xtermjs" come from the attributes, not from the member names.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum ConsoleEnum {
            [JsonStringEnumMemberName("applet")]
            Applet = 0,
            [JsonStringEnumMemberName("vv")]
            Vv = 1,
            [JsonStringEnumMemberName("html5")]
            Html5 = 2,
            [JsonStringEnumMemberName("xtermjs")]
            Xtermjs = 3,
        }

    }

}
