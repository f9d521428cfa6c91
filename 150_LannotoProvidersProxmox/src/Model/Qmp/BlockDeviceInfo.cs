/*
 * Carries details of the device behind a block device as parsed from JSON, and copies them into a
 * flat property dictionary. The value-type members such as Bps, Ro and Iops read as 0 or false
 * when the JSON omits them, so absent and zero look the same there. The nullable throttle limits
 * keep that difference. RenderTo writes the fifteen non-nullable members with the indexer and the
 * seventeen nullable ones through AddOptional, then calls the base implementation.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	/// <remarks>
	/// qemu-9.2.0-dev/qapi/block-core.json - BlockDeviceInfo - Information about the backing device for a block device.
	/// </remarks>
	public sealed class BlockDeviceInfo : JsonModelObject
	{
		/// <summary>
		/// Property names keep the underscores of their JSON names, and RenderTo uses the same
		/// spelling for its dictionary keys.
		/// </summary>
		[JsonPropertyName("backing_file_depth")]
		public long Backing_file_depth
		{
			get;
			set;
		}

		[JsonPropertyName("bps")]
		public long Bps
		{
			get;
			set;
		}

		[JsonPropertyName("bps_rd")]
		public long Bps_rd
		{
			get;
			set;
		}

		[JsonPropertyName("bps_wr")]
		public long Bps_wr
		{
			get;
			set;
		}

		/// <summary>
		/// Nested object that is null when the JSON has no cache member. RenderTo stores the
		/// BlockdevCacheInfo instance itself under the Cache key rather than spreading out its
		/// fields.
		/// </summary>
		[JsonPropertyName("cache")]
		public BlockdevCacheInfo Cache
		{
			get;
			set;
		}

		[JsonPropertyName("detect_zeroes")]
		public BlockdevDetectZeroesOptions Detect_zeroes
		{
			get;
			set;
		}

		[JsonPropertyName("drv")]
		public string Drv
		{
			get;
			set;
		}

		[JsonPropertyName("encrypted")]
		public bool Encrypted
		{
			get;
			set;
		}

		[JsonPropertyName("file")]
		public string File
		{
			get;
			set;
		}

		/// <summary>
		/// Nested object that is stored as-is under the Image key, and is null if the JSON omits
		/// image.
		/// </summary>
		[JsonPropertyName("image")]
		public ImageInfo Image
		{
			get;
			set;
		}

		[JsonPropertyName("iops")]
		public long Iops
		{
			get;
			set;
		}

		[JsonPropertyName("iops_rd")]
		public long Iops_rd
		{
			get;
			set;
		}

		[JsonPropertyName("iops_wr")]
		public long Iops_wr
		{
			get;
			set;
		}

		[JsonPropertyName("ro")]
		public bool Ro
		{
			get;
			set;
		}

		[JsonPropertyName("write_threshold")]
		public long Write_threshold
		{
			get;
			set;
		}

		[JsonPropertyName("backing_file")]
		public string? Backing_file
		{
			get;
			set;
		}

		/// <summary>
		/// From here on the throttle limits are nullable, so a member missing from the JSON stays
		/// null and can be told apart from an explicit 0.
		/// </summary>
		[JsonPropertyName("bps_max")]
		public long? Bps_max
		{
			get;
			set;
		}

		[JsonPropertyName("bps_max_length")]
		public long? Bps_max_length
		{
			get;
			set;
		}

		[JsonPropertyName("bps_rd_max")]
		public long? Bps_rd_max
		{
			get;
			set;
		}

		[JsonPropertyName("bps_rd_max_length")]
		public long? Bps_rd_max_length
		{
			get;
			set;
		}

		[JsonPropertyName("bps_wr_max")]
		public long? Bps_wr_max
		{
			get;
			set;
		}

		[JsonPropertyName("bps_wr_max_length")]
		public long? Bps_wr_max_length
		{
			get;
			set;
		}

		/// <summary>
		/// Per-bitmap details in BlockDirtyInfo form. The value is null when the member is absent,
		/// while an empty JSON array becomes an empty array, not null.
		/// </summary>
		[JsonPropertyName("dirty-bitmaps")]
		public BlockDirtyInfo[]? DirtyBitmaps
		{
			get;
			set;
		}

		[JsonPropertyName("group")]
		public string? Group
		{
			get;
			set;
		}

		[JsonPropertyName("iops_max")]
		public long? Iops_max
		{
			get;
			set;
		}

		[JsonPropertyName("iops_max_length")]
		public long? Iops_max_length
		{
			get;
			set;
		}

		[JsonPropertyName("iops_rd_max")]
		public long? Iops_rd_max
		{
			get;
			set;
		}

		[JsonPropertyName("iops_rd_max_length")]
		public long? Iops_rd_max_length
		{
			get;
			set;
		}

		[JsonPropertyName("iops_size")]
		public long? Iops_size
		{
			get;
			set;
		}

		[JsonPropertyName("iops_wr_max")]
		public long? Iops_wr_max
		{
			get;
			set;
		}

		[JsonPropertyName("iops_wr_max_length")]
		public long? Iops_wr_max_length
		{
			get;
			set;
		}

		/// <summary>
		/// This member and DirtyBitmaps use hyphenated JSON names, unlike the underscored names
		/// used elsewhere in this class.
		/// </summary>
		[JsonPropertyName("node-name")]
		public string? NodeName
		{
			get;
			set;
		}

		/// <summary>
		/// Indexer writes replace any value already stored under the same key, so rendering twice
		/// into one dictionary still leaves a single entry per key.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			props["File"] = File;
			props["Ro"] = Ro;
			props["Drv"] = Drv;
			props["Backing_file_depth"] = Backing_file_depth;
			props["Encrypted"] = Encrypted;
			props["Detect_zeroes"] = Detect_zeroes;
			props["Bps"] = Bps;
			props["Bps_rd"] = Bps_rd;
			props["Bps_wr"] = Bps_wr;
			props["Iops"] = Iops;
			props["Iops_rd"] = Iops_rd;
			props["Iops_wr"] = Iops_wr;
			props["Image"] = Image;
			props["Cache"] = Cache;
			props["Write_threshold"] = Write_threshold;
			props.AddOptional(nameof(NodeName), NodeName);
			props.AddOptional(nameof(Backing_file), Backing_file);
			props.AddOptional(nameof(Bps_max), Bps_max);
			props.AddOptional(nameof(Bps_rd_max), Bps_rd_max);
			props.AddOptional(nameof(Bps_wr_max), Bps_wr_max);
			props.AddOptional(nameof(Iops_max), Iops_max);
			props.AddOptional(nameof(Iops_rd_max), Iops_rd_max);
			props.AddOptional(nameof(Iops_wr_max), Iops_wr_max);
			props.AddOptional(nameof(Bps_max_length), Bps_max_length);
			props.AddOptional(nameof(Bps_rd_max_length), Bps_rd_max_length);
			props.AddOptional(nameof(Bps_wr_max_length), Bps_wr_max_length);
			props.AddOptional(nameof(Iops_max_length), Iops_max_length);
			props.AddOptional(nameof(Iops_rd_max_length), Iops_rd_max_length);
			props.AddOptional(nameof(Iops_wr_max_length), Iops_wr_max_length);
			props.AddOptional(nameof(Iops_size), Iops_size);
			props.AddOptional(nameof(Group), Group);
			props.AddOptional(nameof(DirtyBitmaps), DirtyBitmaps);
			base.RenderTo(props);
		}
	}
}
