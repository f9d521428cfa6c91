/*
 * Reads a long from either a JSON number or a quoted digit string, and always writes a plain
 * number.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lannoto.Providers.CoreStuff.Model.Pve;

public sealed class JsonLongConverter : JsonConverter<long>
{
	public override long Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		// NumberStyles.None accepts digits only, so "42" gives 42, while "-5", " 42" or "1,000"
		// fail here and fall through to the throw.
		if (reader.TokenType == JsonTokenType.String &&
		    long.TryParse(reader.GetString(), NumberStyles.None, CultureInfo.InvariantCulture,
			    out long number))
		{
			return number;
		}

		if (reader.TokenType == JsonTokenType.Number)
		{
			// GetInt64 throws for fractions or for values outside the long range.
			return reader.GetInt64();
		}

		throw new JsonException(string.Format(
			"The JSON token type {0} with value {1} could not be converted to long. BytesConsumed: {2} | Position: {3} | CurrentDepth: {4}",
			reader.TokenType, reader.GetString(), reader.BytesConsumed, reader.Position.GetInteger(),
			reader.CurrentDepth));
	}

	public override void Write(Utf8JsonWriter writer, long value,
		JsonSerializerOptions options)
	{
		writer.WriteNumberValue(value);
	}
}
