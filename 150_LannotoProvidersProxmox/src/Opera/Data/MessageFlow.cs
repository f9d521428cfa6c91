/*
 * Marks a message as a request or a reply, serialized in JSON as the strings "request" and
 * "reply".
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Opera.Data;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageFlow
{
    [JsonStringEnumMemberName("request")]
    Request,
    [JsonStringEnumMemberName("reply")]
    Reply
}
