/*
 * Parameters for adding a dirty bitmap. Name and Node are always written to the dictionary, while
 * the nullable options Granularity, Persistent and Disabled go only through AddOptional.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockDirtyBitmapAdd : JsonModelObject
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

		[JsonPropertyName("disabled")]
		public bool? Disabled
		{
			get;
			set;
		}

		[JsonPropertyName("granularity")]
		public long? Granularity
		{
			get;
			set;
		}

		[JsonPropertyName("persistent")]
		public bool? Persistent
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			// Node is nullable but goes through the indexer, so the Node key is set even when its
			// value is null; Name follows the same rule.
			props["Node"] = Node;
			props["Name"] = Name;
			props.AddOptional(nameof(Granularity), Granularity);
			props.AddOptional(nameof(Persistent), Persistent);
			props.AddOptional(nameof(Disabled), Disabled);
			base.RenderTo(props);
		}
	}
}
