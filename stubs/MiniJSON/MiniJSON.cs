// Replacement for MiniJSON (not served by any registry): the same two calls, with the parsing and writing handed to
// System.Text.Json. Deserialize gives Dictionary<string,object>, List<object>, long for integers, double for other
// numbers, string, bool or null (null for text that is not JSON); Serialize writes dictionaries, lists and arrays,
// strings, bools, numbers and null, and any other object as the string of its ToString().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                    return ToObject(doc.RootElement);
            }
            catch (JsonException)
            {
                // Any text that System.Text.Json refuses gives null here, including a value
                // followed by more text or nesting past its default depth of 64. MiniJSON reads
                // one value and ignores whatever follows it.
                return null;
            }
        }

        static object ToObject(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) dict[p.Name] = ToObject(p.Value);
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in e.EnumerateArray()) list.Add(ToObject(item));
                    return list;
                case JsonValueKind.Number:
                    long l;
                    if (e.TryGetInt64(out l)) return l;
                    return e.GetDouble();
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        public static string Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                    Write(writer, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static void Write(Utf8JsonWriter w, object value)
        {
            if (value == null) w.WriteNullValue();
            else if (value is string s) w.WriteStringValue(s);
            else if (value is bool b) w.WriteBooleanValue(b);
            else if (value is IDictionary dict)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry entry in dict)
                {
                    w.WritePropertyName(entry.Key.ToString());
                    Write(w, entry.Value);
                }
                w.WriteEndObject();
            }
            else if (value is IEnumerable list)
            {
                w.WriteStartArray();
                foreach (var item in list) Write(w, item);
                w.WriteEndArray();
            }
            else if (value is float f) w.WriteNumberValue(f);
            else if (value is double d) w.WriteNumberValue(d);
            else if (value is decimal m) w.WriteNumberValue(m);
            else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long) w.WriteNumberValue(Convert.ToInt64(value));
            else if (value is ulong u) w.WriteNumberValue(u);
            else w.WriteStringValue(value.ToString());
        }
    }
}
