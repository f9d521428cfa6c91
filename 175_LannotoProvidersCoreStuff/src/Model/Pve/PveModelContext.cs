/*
 * Compact serializer settings for PVE models, with enums as names and nulls omitted;
 * NumberedProperty uses them by default to convert elements.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.CoreStuff.Model.Pve;

public static class PveModelContext
{
	public static readonly JsonSerializerOptions JsonSerializerOptions = new()
	{
		Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	public static T DeserializeFromString<T>(string json)
	{
		return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions);
	}
}
