/*
 * Holds the optional tuning values for a backup request under hyphenated JSON names, and copies
 * them into a property dictionary keyed by the C# property names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BackupPerf : JsonModelObject
	{
		[JsonPropertyName("max-chunk")]
		public long? MaxChunk
		{
			get;
			set;
		}

		[JsonPropertyName("max-workers")]
		public long? MaxWorkers
		{
			get;
			set;
		}

		[JsonPropertyName("min-cluster-size")]
		public long? MinClusterSize
		{
			get;
			set;
		}

		[JsonPropertyName("use-copy-range")]
		public bool? UseCopyRange
		{
			get;
			set;
		}

		/// <summary>
		/// Every member is nullable, so all four go through AddOptional. The keys come from nameof,
		/// so they follow property renames rather than the hyphenated JSON names.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			props.AddOptional(nameof(UseCopyRange), UseCopyRange);
			props.AddOptional(nameof(MaxWorkers), MaxWorkers);
			props.AddOptional(nameof(MaxChunk), MaxChunk);
			props.AddOptional(nameof(MinClusterSize), MinClusterSize);

			base.RenderTo(props);
		}
	}
}
