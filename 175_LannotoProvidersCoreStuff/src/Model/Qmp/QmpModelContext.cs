using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lannoto.Providers.CoreStuff.Model.Qmp;

public static class QmpModelContext
{
	/// <summary>
	/// Address this constant value when testing if a JSON string value type is absent
	/// </summary>
	public const string VoidTypeName = "VoidType";

	/// <summary>
	/// Same enum and null handling as the other contexts, but the output is compact.
	/// </summary>
	public static readonly JsonSerializerOptions JsonSerializerOptions = new()
	{
		Converters = { new JsonStringEnumConverter() },
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	public static T DeserializeFromString<T>(string json)
	{
		// A JSON null literal yields default(T) rather than an exception.
		return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions);
	}
}
