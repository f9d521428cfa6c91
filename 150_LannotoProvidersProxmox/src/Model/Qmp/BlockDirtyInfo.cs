/*
 * Reports the state of one dirty bitmap and is the element type of BlockDeviceInfo.DirtyBitmaps.
 * The five value-type members are always written, and a missing JSON member reads as 0 or false.
 * Name and Inconsistent may be absent from the JSON and are written through AddOptional.
 */
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;
using System.Collections.Generic;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockDirtyInfo : JsonModelObject
	{
		[JsonPropertyName("busy")]
		public bool Busy
		{
			get;
			set;
		}

		[JsonPropertyName("count")]
		public long Count
		{
			get;
			set;
		}

		[JsonPropertyName("granularity")]
		public long Granularity
		{
			get;
			set;
		}

		[JsonPropertyName("persistent")]
		public bool Persistent
		{
			get;
			set;
		}

		[JsonPropertyName("recording")]
		public bool Recording
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable, so a missing member reads as null rather than false, unlike Busy or Recording.
		/// </summary>
		[JsonPropertyName("inconsistent")]
		public bool? Inconsistent
		{
			get;
			set;
		}

		/// <summary>
		/// name of the dirty bitmap (Since 2.4)
		/// </summary>
		[JsonPropertyName("name")]
		public string? Name
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			props["Count"] = Count;
			props["Granularity"] = Granularity;
			props["Recording"] = Recording;
			props["Busy"] = Busy;
			props["Persistent"] = Persistent;
			props.AddOptional(nameof(Name), Name);
			props.AddOptional(nameof(Inconsistent), Inconsistent);
			base.RenderTo(props);
		}
	}
}
