using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Proxmox.Opera
{
	/// <summary>
	/// What nbdinfo --list --json prints about an NBD server: its exports, each with its URI and
	/// the meta contexts (maps) it offers.
	/// </summary>
	public sealed class NbdInfoList : IRenderableAsProperties
	{
		[JsonPropertyName("protocol")]
		public string Protocol { get; set; }

		[JsonPropertyName("exports")]
		public List<NbdExport> Exports { get; set; } = new List<NbdExport>();

		public static NbdInfoList Deserialize(string json)
		{
			return JsonSerializer.Deserialize<NbdInfoList>(json);
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props["Protocol"] = Protocol;
			props["Exports"] = Exports;
		}

		public sealed class NbdExport : IRenderableAsProperties
		{
			[JsonPropertyName("export-name")]
			public string ExportName { get; set; }

			[JsonPropertyName("uri")]
			public string Uri { get; set; }

			[JsonPropertyName("contexts")]
			public List<string> Contexts { get; set; }

			[JsonPropertyName("export-size")]
			public long? ExportSize { get; set; }

			public void RenderTo(IDictionary<string, object> props)
			{
				props["ExportName"] = ExportName;
				props["Uri"] = Uri;
				props["Contexts"] = Contexts;
				props["ExportSize"] = ExportSize;
			}
		}
	}
}
