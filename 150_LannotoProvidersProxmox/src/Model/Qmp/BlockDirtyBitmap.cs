using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	/// <summary>
	/// Identifies a dirty bitmap by its name and the node it sits on.
	/// </summary>
	public sealed class BlockDirtyBitmap : JsonModelObject
	{
		[JsonPropertyName("name")]
		public string Name
		{
			get;
			set;
		}

		/// <summary>
		/// qapi node/device name where bitmap is located (use either node, or device arg, not both!)
		/// </summary>
		[JsonPropertyName("node")]
		public string? Node
		{
			get;
			set;
		}
		/// <summary>
		/// Node is written even when it is null, so this key always appears.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			props["Node"] = Node;
			props["Name"] = Name;
			base.RenderTo(props);
		}
	}
}
