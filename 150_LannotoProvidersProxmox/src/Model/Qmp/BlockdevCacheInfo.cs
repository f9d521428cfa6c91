/*
 * Holds three cache flags of a block device and is used as BlockDeviceInfo.Cache. All three are
 * non-nullable, so RenderTo writes each one, and a missing JSON member reads as false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockdevCacheInfo : JsonModelObject
	{
		[JsonPropertyName("direct")]
		public bool Direct
		{
			get;
			set;
		}

		[JsonPropertyName("no-flush")]
		public bool NoFlush
		{
			get;
			set;
		}

		[JsonPropertyName("writeback")]
		public bool Writeback
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(Writeback)] = Writeback;
			props[nameof(Direct)] = Direct;
			props[nameof(NoFlush)] = NoFlush;
			base.RenderTo(props);
		}
	}
}
