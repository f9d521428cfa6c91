/*
 * Backup details of a plugin volume, read from JSON under hyphenated names and rendered as
 * properties without a JsonModelObject base class.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Proxmox.Opera.Data
{
	[DataContract]
	public sealed class PluginVolumeBackupInfo : IRenderableAsProperties
	{
		/// <summary>
		/// Plain string values for BitmapMode. Because the property is a string, nothing in this
		/// class limits it to these three values.
		/// </summary>
		public const string BitmapModeNone = "none";
		public const string BitmapModeNew = "new";
		public const string BitmapModeReuse = "reuse";

		[JsonPropertyName("size")]
		public long Size
		{
			get;
			set;
		}
		[JsonPropertyName("nbd-path")]
		public string? NbdPath
		{
			get;
			set;
		}
		[JsonPropertyName("bitmap-name")]
		public string? BitmapName
		{
			get;
			set;
		}
		[JsonPropertyName("bitmap-mode")]
		public string? BitmapMode
		{
			get;
			set;
		}

		/// <summary>
		/// All four keys are written, including those whose values are null, and no base call
		/// follows because the class has no base with RenderTo.
		/// </summary>
		public void RenderTo(IDictionary<string, object> props)
		{
			props["Size"] = Size;
			props["NbdPath"] = NbdPath;
			props["BitmapName"] = BitmapName;
			props["BitmapMode"] = BitmapMode;
		}
	}
}
