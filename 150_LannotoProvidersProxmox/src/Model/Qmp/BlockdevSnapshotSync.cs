/*
 * Parameters for a synchronous snapshot of a block device. Only SnapshotFile is written with the
 * indexer; every other member goes through AddOptional.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockdevSnapshotSync : JsonModelObject
	{
		[JsonPropertyName("snapshot-file")]
		public string SnapshotFile
		{
			get;
			set;
		}

		[JsonPropertyName("device")]
		public string? Device
		{
			get;
			set;
		}
		/// <summary>
		/// Declared non-nullable, but RenderTo treats Format as optional in the same way as the
		/// nullable members.
		/// </summary>
		[JsonPropertyName("format")]
		public string Format
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable enum, so an absent mode stays null instead of taking the enum's default value.
		/// </summary>
		[JsonPropertyName("mode")]
		public NewImageMode? Mode
		{
			get;
			set;
		}

		[JsonPropertyName("node-name")]
		public string? NodeName
		{
			get;
			set;
		}

		[JsonPropertyName("snapshot-node-name")]
		public string? SnapshotNodeName
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(SnapshotFile)] = SnapshotFile;

			props.AddOptional(nameof(Device), Device);
			props.AddOptional(nameof(NodeName), NodeName);
			props.AddOptional(nameof(SnapshotNodeName), SnapshotNodeName);
			props.AddOptional(nameof(Format), Format);
			props.AddOptional(nameof(Mode), Mode);
			base.RenderTo(props);
		}
	}
}
