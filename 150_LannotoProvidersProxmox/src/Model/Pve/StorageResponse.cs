/*
 * Typed reply describing one storage definition read from JSON; RenderTo always writes Storage and
 * Type and passes Target, Content and Portal to AddOptional before calling the base class.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Model.Pve {
    public sealed class StorageResponse : JsonModelObject {
        [JsonPropertyName("storage")]
        public string Storage { get; set; }
        /// <summary>
        /// Kept as a plain string, unlike the LenientEnum type fields elsewhere in this namespace,
        /// so the raw text is stored without mapping to an enum.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("content")]
        public string Content { get; set; }
        [JsonPropertyName("portal")]
        public string Portal { get; set; }
        [JsonPropertyName("target")]
        public string Target { get; set; }

        public override void RenderTo(IDictionary<string, object> props) {
            props["Storage"] = Storage;
            props["Type"] = Type;
            props.AddOptional("Target", Target);
            props.AddOptional("Content", Content);
            props.AddOptional("Portal", Portal);
            base.RenderTo(props);
        }

    }

}
