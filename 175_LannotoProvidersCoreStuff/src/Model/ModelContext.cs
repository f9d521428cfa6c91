/*
 * Shared serializer settings that write enums as names, omit null members and indent output by one
 * tab per level.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lannoto.Providers.CoreStuff.Model;

public static class ModelContext
{
	public static readonly JsonSerializerOptions JsonSerializerOptions = new()
	{
		Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = true, IndentSize = 1, IndentCharacter = '\t',
	};
}
