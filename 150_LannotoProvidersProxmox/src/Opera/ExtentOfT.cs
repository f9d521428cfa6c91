using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Providers.Proxmox.Opera
{
	/// <summary>
	/// One run of a volume map as nbdinfo --map --json lists it: offset, length, the map's type
	/// number (read as TCategory) and its description.
	/// </summary>
	public sealed class Extent<TCategory> : IRenderableAsProperties
		where TCategory : Enum
	{
		[JsonPropertyName("offset")]
		public long Offset { get; set; }

		[JsonPropertyName("length")]
		public long Length { get; set; }

		[JsonPropertyName("type")]
		public TCategory Category { get; set; }

		[JsonPropertyName("description")]
		public string Description { get; set; }

		/// <summary>
		/// The first offset after this extent.
		/// </summary>
		[JsonIgnore]
		public long NextOffset => Offset + Length;

		public bool Contains(long position) => position >= Offset && position < NextOffset;

		/// <summary>
		/// Reads the JSON array that nbdinfo --map --json prints.
		/// </summary>
		public static Extent<TCategory>[] DeserializeArray(string json)
		{
			return JsonSerializer.Deserialize<Extent<TCategory>[]>(json);
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props["Offset"] = Offset;
			props["Length"] = Length;
			props["Category"] = Category;
			props["Description"] = Description;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}..{1} {2} ({3})", Offset, NextOffset, Category, Description);
		}
	}
}
