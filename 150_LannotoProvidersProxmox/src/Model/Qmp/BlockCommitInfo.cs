/*
 * Describes a block commit request. Device is the only member written with the indexer; every
 * other member is nullable, so a member missing from the JSON stays null instead of taking a
 * default value. RenderTo copies the members into a dictionary keyed by property name and then
 * passes the same dictionary to the base implementation.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockCommitInfo : JsonModelObject
	{
		[JsonPropertyName("device")]
		public string Device
		{
			get;
			set;
		}

		[JsonPropertyName("auto-dismiss")]
		public bool? AutoDismiss
		{
			get;
			set;
		}

		[JsonPropertyName("auto-finalize")]
		public bool? AutoFinalize
		{
			get;
			set;
		}

		[JsonPropertyName("backing-file")]
		public string? BackingFile
		{
			get;
			set;
		}

		[JsonPropertyName("backing-mask-protocol")]
		public bool? BackingMaskProtocol
		{
			get;
			set;
		}

		[JsonPropertyName("base")]
		public string? Base
		{
			get;
			set;
		}

		[JsonPropertyName("base-node")]
		public string? BaseNode
		{
			get;
			set;
		}

		[JsonPropertyName("filter-node-name")]
		public string? FilterNodeName
		{
			get;
			set;
		}

		[JsonPropertyName("job-id")]
		public string? JobId
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable enum: when the JSON has no on-error member, this stays null rather than taking
		/// the enum's default value.
		/// </summary>
		[JsonPropertyName("on-error")]
		public BlockdevOnError? OnError
		{
			get;
			set;
		}

		[JsonPropertyName("speed")]
		public long? Speed
		{
			get;
			set;
		}

		[JsonPropertyName("top")]
		public string? Top
		{
			get;
			set;
		}

		[JsonPropertyName("top-node")]
		public string? TopNode
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			// Keys here are string literals rather than nameof, so renaming a property leaves its
			// dictionary key unchanged. The indexer writes Device even when it is null.
			props["Device"] = Device;

			props.AddOptional("JobId", JobId);
			props.AddOptional("BaseNode", BaseNode);
			props.AddOptional("Base", Base);
			props.AddOptional("TopNode", TopNode);
			props.AddOptional("Top", Top);
			props.AddOptional("BackingFile", BackingFile);
			props.AddOptional("BackingMaskProtocol", BackingMaskProtocol);
			props.AddOptional("Speed", Speed);
			props.AddOptional("OnError", OnError);
			props.AddOptional("FilterNodeName", FilterNodeName);
			props.AddOptional("AutoFinalize", AutoFinalize);
			props.AddOptional("AutoDismiss", AutoDismiss);

			base.RenderTo(props);
		}
	}
}
