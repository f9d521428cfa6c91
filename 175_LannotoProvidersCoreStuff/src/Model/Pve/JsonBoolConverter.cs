/*
 * Converts a bool to and from the JSON numbers 1 and 0, so true is written as 1 and only 0 or 1 is
 * accepted on reading.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lannoto.Providers.CoreStuff.Model.Pve;

public sealed class JsonBoolConverter : JsonConverter<bool>
{
	public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// JSON true, false and strings such as "1" are rejected here, because only number tokens
		// pass this check.
		if (reader.TokenType != JsonTokenType.Number)
		{
			throw new JsonException(string.Format(
				"The JSON token type {0} could not be converted to bool. BytesConsumed: {1} | Position: {2} | CurrentDepth: {3}",
				reader.TokenType, reader.BytesConsumed, reader.Position.GetInteger(), reader.CurrentDepth));
		}

		// This fails for numbers with a fraction, such as 1.5, and for numbers outside the long
		// range.
		bool result = reader.TryGetInt64(out long readValue);
		if (!result)
		{
			throw new JsonException(string.Format(
				"The JSON number could not be converted to bool. BytesConsumed: {0} | Position: {1} | CurrentDepth: {2}",
				reader.BytesConsumed, reader.Position.GetInteger(), reader.CurrentDepth));
		}

		// Integers other than 0 and 1, such as 2 or -1, are errors rather than being read as true.
		if (readValue != 0 && readValue != 1)
		{
			throw new JsonException(string.Format(
				"The JSON number {0} could not be converted to bool. BytesConsumed: {1} | Position: {2} | CurrentDepth: {3}",
				readValue, reader.BytesConsumed, reader.Position.GetInteger(), reader.CurrentDepth));
		}

		return readValue != 0;
	}

	public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
	{
		writer.WriteNumberValue(value ? 1 : 0);
	}
}
