/*
 * Converts between JSON text and trees of plain objects. Reading parses the text with JsonDocument
 * under readOptions and copies the root into new dictionaries, lists and scalars with ToObject;
 * empty or malformed text reads as null. Every object-writing path goes through Write, which walks
 * the value with WriteValue into a Utf8JsonWriter on the target stream. The string overloads skip
 * conversion and store the given text as UTF-8 without a byte-order mark.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// Reads and writes JSON as plain objects: an object is a Dictionary&lt;string, object&gt;, an array a
/// List&lt;object&gt;, a whole number a long, any other number a double, then string, bool and null.
/// Text that is not a JSON object reads as null.
/// </summary>
public static class JSON
{
	/// <summary>
	/// Trailing commas and comments are accepted; with default options such text throws
	/// JsonException and would read as null.
	/// </summary>
	static readonly JsonDocumentOptions readOptions = new JsonDocumentOptions
	{
		AllowTrailingCommas = true,
		CommentHandling = JsonCommentHandling.Skip
	};

	/// <summary>
	/// This encoder leaves non-ASCII letters and characters such as '&lt;' and '&amp;' unescaped,
	/// while quotes, backslashes and control characters are still escaped.
	/// </summary>
	static readonly JsonWriterOptions writeOptions = new JsonWriterOptions
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	/// <summary>
	/// No byte-order mark is written; the same instance decodes input in LoadFromStream.
	/// </summary>
	static readonly UTF8Encoding utf8 = new UTF8Encoding(false);

	public static Dictionary<string, object> DeserializeString(string json)
	{
		if (string.IsNullOrEmpty(json))
		{
			return null;
		}

		try
		{
			// The document is disposed on return, which is fine because ToObject copies every
			// value out of it.
			using (JsonDocument document = JsonDocument.Parse(json, readOptions))
			{
				return ToObject(document.RootElement) as Dictionary<string, object>;
			}
		}
		catch (JsonException)
		{
			return null;
		}
	}

	public static Dictionary<string, object> LoadFromFile(string path)
	{
		return DeserializeString(File.ReadAllText(path));
	}

	/// <summary>
	/// Reads from the current position to the end; the stream is left open.
	/// </summary>
	public static Dictionary<string, object> LoadFromStream(Stream stream)
	{
		// The arguments are: detect a byte-order mark, a 4096-byte buffer, and leaveOpen, so
		// disposing the reader does not close the caller's stream.
		using (StreamReader reader = new StreamReader(stream, utf8, true, 4096, true))
		{
			return DeserializeString(reader.ReadToEnd());
		}
	}

	public static string Serialize(object data)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			Write(stream, data);
			// GetBuffer can be longer than the data written, so only the first Length bytes are
			// decoded; Write has already flushed by disposing its writer.
			return utf8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
		}
	}

	public static void SaveToFile(string path, object data)
	{
		// FileMode.Create truncates an existing file, so shorter output leaves no old bytes
		// behind.
		using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
		{
			Write(stream, data);
		}
	}

	/// <summary>
	/// The string is already JSON text and is written as it is.
	/// </summary>
	public static void SaveToFile(string path, string json)
	{
		File.WriteAllText(path, json, utf8);
	}

	/// <summary>
	/// Writes at the current position; the stream is left open.
	/// </summary>
	public static void SaveToStream(Stream stream, object data)
	{
		Write(stream, data);
	}

	/// <summary>
	/// The string is already JSON text and is written as it is.
	/// </summary>
	public static void SaveToStream(Stream stream, string json)
	{
		byte[] bytes = utf8.GetBytes(json ?? string.Empty);
		stream.Write(bytes, 0, bytes.Length);
	}

	static void Write(Stream stream, object data)
	{
		// Disposing the writer flushes its buffered output into the stream but does not close the
		// stream.
		using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, writeOptions))
		{
			WriteValue(writer, data);
		}
	}

	static object ToObject(JsonElement element)
	{
		switch (element.ValueKind)
		{
			case JsonValueKind.Object:
				Dictionary<string, object> dictionary = new Dictionary<string, object>();
				foreach (JsonProperty property in element.EnumerateObject())
				{
					// With duplicate keys the later value replaces the earlier one.
					dictionary[property.Name] = ToObject(property.Value);
				}
				return dictionary;
			case JsonValueKind.Array:
				List<object> list = new List<object>(element.GetArrayLength());
				foreach (JsonElement item in element.EnumerateArray())
				{
					list.Add(ToObject(item));
				}
				return list;
			case JsonValueKind.String:
				return element.GetString();
			case JsonValueKind.Number:
				long integer;
				// 12 reads as long 12, while 12.5, or an integer beyond long's range, reads as
				// double.
				if (element.TryGetInt64(out integer))
				{
					return integer;
				}
				return element.GetDouble();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
		}
	}

	static void WriteValue(Utf8JsonWriter writer, object value)
	{
		// The first matching branch wins, so order matters: a string is also IEnumerable and must
		// be tested before it, and IDictionary is checked before IEnumerable so maps become
		// objects, not arrays.
		if (value == null)
		{
			writer.WriteNullValue();
		}
		else if (value is string)
		{
			writer.WriteStringValue((string)value);
		}
		else if (value is bool)
		{
			writer.WriteBooleanValue((bool)value);
		}
		else if (value is MutableDictionary)
		{
			WriteValue(writer, ((MutableDictionary)value).hashtable);
		}
		else if (value is MutableDictionary.Wrapper_DoNotUseDirectly)
		{
			WriteValue(writer, ((MutableDictionary.Wrapper_DoNotUseDirectly)value).val);
		}
		else if (value is IDictionary)
		{
			writer.WriteStartObject();
			foreach (DictionaryEntry entry in (IDictionary)value)
			{
				// Keys of any type become invariant-culture strings, so a key of 1.5 is written
				// "1.5" in every locale.
				writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
				WriteValue(writer, entry.Value);
			}
			writer.WriteEndObject();
		}
		else if (value is IEnumerable)
		{
			writer.WriteStartArray();
			foreach (object item in (IEnumerable)value)
			{
				WriteValue(writer, item);
			}
			writer.WriteEndArray();
		}
		else if (value is float)
		{
			float number = (float)value;
			// JSON has no NaN or infinity, so these are written as null and read back as null.
			if (float.IsNaN(number) || float.IsInfinity(number))
				writer.WriteNullValue();
			else
				writer.WriteNumberValue(number);
		}
		else if (value is double)
		{
			double number = (double)value;
			if (double.IsNaN(number) || double.IsInfinity(number))
				writer.WriteNullValue();
			else
				writer.WriteNumberValue(number);
		}
		else if (value is decimal)
		{
			writer.WriteNumberValue((decimal)value);
		}
		else if (value is ulong)
		{
			// ulong has its own branch because values above long.MaxValue would overflow
			// Convert.ToInt64.
			writer.WriteNumberValue((ulong)value);
		}
		else if (value is int || value is long || value is short || value is sbyte || value is byte || value is ushort || value is uint)
		{
			writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
		}
		else
		{
			// Any other type is written as its invariant-culture string.
			writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
		}
	}
}
