/*
 * Parameters for a block device backup job, with hyphenated JSON names mapped onto C# properties.
 * Device, Sync and Target are written with the indexer on every call. All other members go through
 * AddOptional. XPerf nests a BackupPerf, so the tuning values in that class travel inside this
 * request.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockdevBackup : JsonModelObject
	{
		[JsonPropertyName("device")]
		public string Device
		{
			get;
			set;
		}

		/// <summary>
		/// Non-nullable enum: if the JSON has no sync member, this holds the enum's default value
		/// instead of null.
		/// </summary>
		[JsonPropertyName("sync")]
		public MirrorSyncMode Sync
		{
			get;
			set;
		}

		[JsonPropertyName("target")]
		public string Target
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

		[JsonPropertyName("bitmap")]
		public string? Bitmap
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable enum, so a mode that was never set is null rather than the enum's first value.
		/// </summary>
		[JsonPropertyName("bitmap-mode")]
		public BitmapSyncMode? BitmapMode
		{
			get;
			set;
		}

		[JsonPropertyName("compress")]
		public bool? Compress
		{
			get;
			set;
		}

		[JsonPropertyName("discard-source")]
		public bool? DiscardSource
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

		[JsonPropertyName("on-source-error")]
		public BlockdevOnError? OnSourceError
		{
			get;
			set;
		}

		[JsonPropertyName("on-target-error")]
		public BlockdevOnError? OnTargetError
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

		/// <summary>
		/// Declared without ?, unlike the other optional members, yet RenderTo still passes it
		/// through AddOptional. It is null when the JSON has no x-perf member.
		/// </summary>
		[JsonPropertyName("x-perf")]
		public BackupPerf XPerf
		{
			get;
			set;
		}

		/// <summary>
		/// Keys use nameof, so they follow property renames rather than the hyphenated JSON names.
		/// </summary>
		public override void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(Device)] = Device;
			props[nameof(Sync)] = Sync;
			props[nameof(Target)] = Target;
			props.AddOptional(nameof(JobId), JobId);
			props.AddOptional(nameof(Speed), Speed);
			props.AddOptional(nameof(Bitmap), Bitmap);
			props.AddOptional(nameof(BitmapMode), BitmapMode);
			props.AddOptional(nameof(Compress), Compress);
			props.AddOptional(nameof(OnSourceError), OnSourceError);
			props.AddOptional(nameof(OnTargetError), OnTargetError);
			props.AddOptional(nameof(AutoFinalize), AutoFinalize);
			props.AddOptional(nameof(AutoDismiss), AutoDismiss);
			props.AddOptional(nameof(FilterNodeName), FilterNodeName);
			props.AddOptional(nameof(DiscardSource), DiscardSource);
			props.AddOptional(nameof(XPerf), XPerf);
			base.RenderTo(props);
		}
	}
}
