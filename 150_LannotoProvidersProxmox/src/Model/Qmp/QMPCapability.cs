/*
 * Declares the QMP capability Oob, which System.Text.Json writes and reads as "oob".
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Model.Qmp;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum QMPCapability
{
	[JsonStringEnumMemberName("oob")]
	Oob
}
