/*
 * Reads loosely typed JSON into ints, longs and strings. The three converters accept numbers,
 * numeric strings and booleans for any of those types, and fall back to zero or null instead of
 * failing. Json bundles them, together with case-insensitive names, skipped comments and trailing
 * commas, into one shared options object. Parse returns the type's default on blank input or on
 * any deserialization error, so callers must treat default as missing data.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorriVik.Core;

public class FlexIntConverter : JsonConverter<int>
{
	public override int Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
	{
		switch (r.TokenType)
		{
		case JsonTokenType.Number:
		{
			int number;
			// Numbers with a fraction are read as double and truncated toward zero, so 3.9 becomes
			// 3.
			if (!r.TryGetInt32(out number))
			{
				return (int)r.GetDouble();
			}
			return number;
		}
		case JsonTokenType.String:
		{
			string? text = r.GetString();
			int parsed;
			// NumberStyles.Any accepts signs, spaces and separators; "12.0" parses here, while
			// "12.7" fails here and becomes 12 through the double branch.
			if (int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
			{
				return parsed;
			}
			double parsedDouble;
			if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedDouble))
			{
				return (int)parsedDouble;
			}
			return 0;
		}
		// True maps to 1; false, null and any other token give 0, and Skip steps over a whole
		// object or array.
		case JsonTokenType.True:
			return 1;
		default:
			r.Skip();
			return 0;
		}
	}

	public override void Write(Utf8JsonWriter w, int value, JsonSerializerOptions o)
	{
		w.WriteNumberValue(value);
	}
}
public class FlexLongConverter : JsonConverter<long>
{
	public override long Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
	{
		switch (r.TokenType)
		{
		case JsonTokenType.Number:
		{
			long number;
			if (!r.TryGetInt64(out number))
			{
				return (long)r.GetDouble();
			}
			return number;
		}
		case JsonTokenType.String:
		{
			string? text = r.GetString();
			long parsed;
			if (long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
			{
				return parsed;
			}
			double parsedDouble;
			if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedDouble))
			{
				return (long)parsedDouble;
			}
			return 0L;
		}
		case JsonTokenType.True:
			return 1L;
		default:
			r.Skip();
			return 0L;
		}
	}

	public override void Write(Utf8JsonWriter w, long value, JsonSerializerOptions o)
	{
		w.WriteNumberValue(value);
	}
}
public class FlexStringConverter : JsonConverter<string>
{
	public override string? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
	{
		switch (r.TokenType)
		{
		case JsonTokenType.String:
			return r.GetString();
		case JsonTokenType.Number:
		{
			long value;
			// Integers keep their digits; other numbers take the shortest invariant double text,
			// so 1.50 becomes "1.5".
			if (!r.TryGetInt64(out value))
			{
				return r.GetDouble().ToString(CultureInfo.InvariantCulture);
			}
			return value.ToString(CultureInfo.InvariantCulture);
		}
		case JsonTokenType.True:
			return "1";
		case JsonTokenType.False:
			return "0";
		// Objects and arrays are skipped whole and read as null.
		default:
			r.Skip();
			return null;
		}
	}

	public override void Write(Utf8JsonWriter w, string? value, JsonSerializerOptions o)
	{
		w.WriteStringValue(value);
	}
}
public static class Json
{
	/// <summary>
	/// Built once and shared, so every Parse and Write call uses the same converter set.
	/// </summary>
	public static readonly JsonSerializerOptions Options = Build();

	private static JsonSerializerOptions Build()
	{
		JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions();
		jsonSerializerOptions.PropertyNameCaseInsensitive = true;
		jsonSerializerOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString;
		jsonSerializerOptions.ReadCommentHandling = JsonCommentHandling.Skip;
		jsonSerializerOptions.AllowTrailingCommas = true;
		jsonSerializerOptions.Converters.Add(new FlexIntConverter());
		jsonSerializerOptions.Converters.Add(new FlexLongConverter());
		jsonSerializerOptions.Converters.Add(new FlexStringConverter());
		return jsonSerializerOptions;
	}

	public static T? Parse<T>(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return default;
		}
		try
		{
			return JsonSerializer.Deserialize<T>(json, Options);
		}
		catch
		{
			return default;
		}
	}

	public static string Write<T>(T value)
	{
		return JsonSerializer.Serialize(value, Options);
	}
}
