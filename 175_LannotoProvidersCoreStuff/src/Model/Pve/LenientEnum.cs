using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Lannoto.Common.Tracing;

namespace Lannoto.Providers.CoreStuff.Model.Pve;

/// <summary>
/// Wrapper around enums deserialized from JSON that will gracefully handle unknown literals without parse
/// errors. For example deserializing 'ct' to <see cref="ApiVmType"/> will work and capture 'ct' in the
/// <see cref="TextValue"/> ('LenientEnum&lt;ApiVmType&gt;.OptionalValue' will be <c>null</c>).
///
/// The is currently only used by PVE JSON->C# deserialization, and currently has <see cref="ToString"/> and
/// <see cref="Equals(object)"/> considered FYI notes for humans.
/// </summary>
/// <typeparam name="TEnum"></typeparam>
[JsonConverter(typeof(LenientEnumConverter))]
public struct LenientEnum<TEnum> : IEquatable<LenientEnum<TEnum>>
	where TEnum : struct, IConvertible
{
	/// <summary>
	/// The constraint admits any IConvertible struct, such as int. Non-enum types fail on first use
	/// with a TypeInitializationException.
	/// </summary>
	static LenientEnum()
	{
		if (!typeof(TEnum).IsEnum)
			throw new InvalidOperationException($"'{typeof(TEnum).FullName}' must be an enum");
	}

	/// <summary>
	/// When both are given, the literal wins as TextValue. This keeps the raw input spelling, such
	/// as "running", next to the parsed member.
	/// </summary>
	public LenientEnum(TEnum? value = null, string literalValue = null)
	{
		_cachedEnumValue = value;
		_textValue = literalValue ?? value?.ToString();
	}

	/// <summary>
	/// Text only. The enum is parsed lazily on the first OptionalValue read.
	/// </summary>
	public LenientEnum(string value)
	{
		_cachedEnumValue = null;
		_textValue = value;
	}

	private string _textValue;
	private TEnum? _cachedEnumValue;

	public string TextValue
	{
		get => _textValue;
		set
		{
			// Assigning identical text keeps the cached enum. Any change drops it so it is parsed
			// again.
			if (!string.Equals(value, _textValue, StringComparison.Ordinal))
			{
				_textValue = value;
				_cachedEnumValue = null;
			}
		}
	}

	public TEnum? OptionalValue
	{
		get
		{
			// Case-insensitive parse. Enum.TryParse also accepts numeric strings, so "7" yields a
			// value even with no member 7. On failure the cache stays empty and parsing is retried
			// on every read.
			if (!_cachedEnumValue.HasValue && _textValue != null &&
			    Enum.TryParse(_textValue, true, out TEnum actualValue))
			{
				_cachedEnumValue = actualValue;
			}

			return _cachedEnumValue;
		}
		set
		{
			// Replaces any original literal with the member name, or with null.
			_cachedEnumValue = value;
			_textValue = _cachedEnumValue?.ToString();
		}
	}

	public TEnum Value
	{
		// Throws for unknown or absent text. Use OptionalValue to test first.
		get => OptionalValue ?? throw new InvalidOperationException("No value");
		set => OptionalValue = value;
	}

	/// <summary>
	/// Human friendly string representation.
	/// NOT intended for machine parsing -- this is only for human output (logging, traces, persisted text, etc).
	/// Value is either the literal value this object is backed by, OR, the enum member name.
	/// This same rule applies to <see cref="Equals(object)"/>
	///
	/// The is currently only used by PVE JSON->C# deserialization.
	/// </summary>
	/// <returns></returns>
	public override string ToString()
	{
		TEnum? genericValue = OptionalValue;
		if (_textValue == null && !genericValue.HasValue)
			return "<<null>>";

		var assumedValue = genericValue.HasValue ? genericValue.Value.ToString() : null;

		// Example: text "running" with member Running returns "running". Unknown "ct" returns "ct
		// : <<null>>".
		if (StringComparer.OrdinalIgnoreCase.Equals(_textValue, assumedValue))
			return _textValue;

		return $"{_textValue ?? "<<null>>"} : {(genericValue.HasValue ? genericValue.Value.ToString() : null) ?? "<<null>>"}";
	}

	public bool Equals(LenientEnum<TEnum> other)
	{
		TEnum? myOpt = OptionalValue, otOpt = other.OptionalValue;
        
		// If either side parses, only the enums are compared, so "RUNNING" equals Running.
		// Otherwise the texts are compared case-insensitively, so "ct" equals "CT".
		return (myOpt ?? otOpt).HasValue ? Equals(myOpt, otOpt) :
			StringComparer.OrdinalIgnoreCase.Equals(_textValue, other._textValue);
	}

	public override bool Equals(object obj)
		=> obj?.GetType() == typeof(LenientEnum<TEnum>) && Equals((LenientEnum<TEnum>)obj);

	public override int GetHashCode()
	{
		_ = OptionalValue; //side-effect 1: cache evaluated as necessary
		// Hashes by enum when parsed and by case-insensitive text otherwise, matching Equals.
		return OptionalValue.HasValue ? OptionalValue.Value.GetHashCode() :
			_textValue != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_textValue) : 0;
	}

	public static implicit operator TEnum?(LenientEnum<TEnum> source) => source.OptionalValue;
}

/// <summary>
/// When using <see cref="JsonSerializerOptions.Converters"/> the converter model is a factory. But the API
/// for <see cref="JsonStringEnumConverter"/> is not; it is specific to one exact type of enum. If not for
/// that, then we could do converters by type or even just a single converter. But we do not want to have
/// aschild JSON model for every enum type; which leaves factory (or wrappers for each supported enum case,
/// but thats worst).
///
/// Since a <see cref="LenientEnum{TEnum}"/> case needs to return a type-specific wrapper, we must
/// dynamically build a converter off the nested enum parameter and repetitively <see cref="Activator"/> an
/// instance of the dynamically built test class.
/// </summary>
public class LenientEnumConverter : JsonConverterFactory
{
	/// <summary>
	/// Delegates to whatever converter the options hold for T. With JsonStringEnumConverter
	/// registered, names are parsed.
	/// </summary>
	private class GenericLenientEnumConverter<T> : JsonConverter<LenientEnum<T>>
		where T : struct, IConvertible
	{
		private readonly JsonConverter<T> _enumConverter;

		public GenericLenientEnumConverter(JsonSerializerOptions options)
			=> _enumConverter = (JsonConverter<T>)options.GetConverter(typeof(T));

		public override LenientEnum<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			// The raw text is captured before delegating so it survives a failed read. Numbers are
			// taken from the raw bytes, so 3 becomes "3".
			String inputTextValue = reader.TokenType switch
			{
				JsonTokenType.String => reader.GetString(),
				JsonTokenType.Number => Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan.ToArray()),
				_ => throw new JsonException($"Unexpected token type {reader.TokenType}"),
			};
			try
			{
				// An inner-converter failure is logged and yields a text-only value instead of
				// failing the whole document.
				return new LenientEnum<T>(_enumConverter.Read(ref reader, typeof(T), options), inputTextValue);
			}
			catch (Exception ex)
			{
				Tracer.Warn($"Failed reading enumeration value '{inputTextValue}' of type '{typeof(T).Name}': [{ex.GetType().Name}] {ex.Message}", this, nameof(Read));
				return new LenientEnum<T>(literalValue: inputTextValue);
			}
		}

		public override void Write(Utf8JsonWriter writer, LenientEnum<T> value, JsonSerializerOptions options)
		{
			// Writes the parsed member when there is one; otherwise the captured literal as a
			// string, or null when there is no text at all.
			T? parsed = value.OptionalValue;
			if (parsed.HasValue)
				_enumConverter.Write(writer, parsed.Value, options);
			else if (value.TextValue != null)
				writer.WriteStringValue(value.TextValue);
			else
				writer.WriteNullValue();
		}
	}

	public override bool CanConvert(Type typeToConvert)
	{
		Tracer.Verbose("CanConvert " + typeToConvert.FullName, this);
		return typeToConvert.GetGenericTypeDefinition() == typeof(LenientEnum<>);
	}

	public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
	{
		Type valueType = typeToConvert.GetGenericArguments()[0];
		Tracer.Verbose("CreateConverter for enum " + valueType.FullName, this);
		// The nested type is private, but its constructor is public, so public-instance binding
		// finds the options constructor. One converter is built per closed enum type.
		return (JsonConverter)Activator.CreateInstance(
			typeof(GenericLenientEnumConverter<>).MakeGenericType(valueType),
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null,
			new object[] { options }, null);
	}
}
