/*
 * Carries the size of a plugin volume for serialization and property rendering.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff.Model.Pve;

namespace Lannoto.Providers.Proxmox.Opera.Data
{
	/// <summary>
	/// Size is the only member and carries DataMember. Its JSON conversion goes through
	/// JsonLongConverter, and with no JsonPropertyName its JSON name follows the property name and
	/// the serializer's naming policy.
	/// </summary>
	[DataContract]
	public sealed class PluginVolumeInfo : IRenderableAsProperties
	{
		/// <summary>
		/// Size of the volume in bytes
		/// </summary>
		[DataMember]
		[JsonConverter(typeof(JsonLongConverter))]
		public long Size
		{
			get;
			set;
		}
		public void RenderTo(IDictionary<string, object> props)
		{
			props["Size"] = Size;
		}
	}
}
