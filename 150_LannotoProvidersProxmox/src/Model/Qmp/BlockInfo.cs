/*
 * Describes one block device, with its device details nested as a BlockDeviceInfo in Inserted.
 * RenderTo writes Device, Type, Removable and Locked with the indexer, and the four nullable
 * members through AddOptional.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
	public sealed class BlockInfo : JsonModelObject
	{
		[JsonPropertyName("device")]
		public string Device
		{
			get;
			set;
		}

		[JsonPropertyName("locked")]
		public bool Locked
		{
			get;
			set;
		}

		[JsonPropertyName("removable")]
		public bool Removable
		{
			get;
			set;
		}

		[JsonPropertyName("type")]
		public string Type
		{
			get;
			set;
		}

		/// <summary>
		/// Null when the JSON has no inserted member, so code reading the nested device details
		/// must check for null first.
		/// </summary>
		[JsonPropertyName("inserted")]
		public BlockDeviceInfo? Inserted
		{
			get;
			set;
		}

		[JsonPropertyName("io-status")]
		public BlockDeviceIoStatus? IoStatus
		{
			get;
			set;
		}

		/// <summary>
		/// Device name as defined when using -device
		/// </summary>
		[JsonPropertyName("qdev")]
		public string? Qdev
		{
			get;
			set;
		}

		/// <summary>
		/// Nullable bool: when the member is absent the value is null, not false.
		/// </summary>
		[JsonPropertyName("tray_open")]
		public bool? Tray_open
		{
			get;
			set;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(Device)] = Device;
			props[nameof(Type)] = Type;
			props[nameof(Removable)] = Removable;
			props[nameof(Locked)] = Locked;
			props.AddOptional(nameof(Qdev), Qdev);
			props.AddOptional(nameof(Inserted), Inserted);
			props.AddOptional(nameof(Tray_open), Tray_open);
			props.AddOptional(nameof(IoStatus), IoStatus);
			base.RenderTo(props);
		}
	}
}
