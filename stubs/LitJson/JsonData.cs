// Replacement for the LitJson fork the library is written against: JsonData and
// JsonMapper.ToObject with only the members the library calls, reading and writing JSON through
// System.Text.Json. A JSON null is kept as a null entry, as LitJson keeps it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LitJson
{
    public class JsonData : IDictionary
    {
        /// <summary>
        /// null while the value has no type; else a string, bool, int, long, double, an array
        /// (List of JsonData) or an object (OrderedDictionary).
        /// </summary>
        private object value;

        public JsonData()
        {
        }

        /// <summary>
        /// LitJson's JsonData(object) accepts only bool, double, int, long and string; this stub
        /// also takes null, byte, uint, float and any other IEnumerable, which it wraps as an
        /// array.
        /// </summary>
        public JsonData(object obj)
        {
            if (obj == null || obj is string || obj is bool || obj is int || obj is long || obj is double)
            {
                value = obj;
            }
            else if (obj is byte)
            {
                value = Convert.ToInt32(obj);
            }
            else if (obj is uint)
            {
                value = Convert.ToInt64(obj);
            }
            else if (obj is float)
            {
                value = Convert.ToDouble(obj);
            }
            else if (obj is IEnumerable items)
            {
                List<JsonData> list = new List<JsonData>();
                foreach (object item in items)
                {
                    list.Add(Wrap(item));
                }
                value = list;
            }
            else
            {
                throw new ArgumentException("Unable to wrap " + obj.GetType() + " with JsonData");
            }
        }

        public static implicit operator JsonData(int data) { return new JsonData(data); }
        public static implicit operator JsonData(long data) { return new JsonData(data); }
        public static implicit operator JsonData(double data) { return new JsonData(data); }
        public static implicit operator JsonData(string data) { return new JsonData(data); }
        public static implicit operator JsonData(bool data) { return new JsonData(data); }

        public bool IsString { get { return value is string; } }
        public bool IsArray { get { return value is List<JsonData>; } }

        public string AsString { get { return value == null ? null : ToString(); } }
        public int AsInt { get { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } }
        public uint AsUint { get { return Convert.ToUInt32(value, CultureInfo.InvariantCulture); } }
        public long AsLong { get { return Convert.ToInt64(value, CultureInfo.InvariantCulture); } }
        public float AsFloat { get { return Convert.ToSingle(value, CultureInfo.InvariantCulture); } }
        public double AsDouble { get { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } }
        public bool AsBool { get { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Reading or writing a key makes a value with no type an object.
        /// </summary>
        private OrderedDictionary<string, JsonData> Object
        {
            get
            {
                if (value == null)
                {
                    value = new OrderedDictionary<string, JsonData>();
                }
                return (OrderedDictionary<string, JsonData>)value;
            }
        }

        public JsonData this[string key]
        {
            get { return Object[key]; }
            set { Object[key] = value; }
        }

        public bool ContainsKey(string key)
        {
            return value is OrderedDictionary<string, JsonData> dictionary && dictionary.ContainsKey(key);
        }

        /// <summary>
        /// Makes a value with no type an array and appends the item.
        /// </summary>
        public void Add(object item)
        {
            if (value == null)
            {
                value = new List<JsonData>();
            }
            ((List<JsonData>)value).Add(Wrap(item));
        }

        public void Add(string key, object item)
        {
            Object[key] = Wrap(item);
        }

        public static bool IsNullOrEmpty(JsonData data)
        {
            return data == null || data.value == null || (data.value as ICollection)?.Count == 0;
        }

        /// <summary>
        /// The items of an array, or the values of an object.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (value is OrderedDictionary<string, JsonData> dictionary)
            {
                return dictionary.Values.GetEnumerator();
            }
            return (value as List<JsonData> ?? new List<JsonData>()).GetEnumerator();
        }

        /// <summary>
        /// A string gives its raw text, a number or bool its invariant text, anything else its JSON.
        /// </summary>
        public override string ToString()
        {
            // LitJson's ToString gives placeholder text for an array or an object; this stub gives
            // its JSON.
            return value is IConvertible ? Convert.ToString(value, CultureInfo.InvariantCulture) : ToJson();
        }

        public string ToJson()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    Write(writer, this);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter writer, JsonData data)
        {
            object value = data == null ? null : data.value;
            if (data == null)
            {
                writer.WriteNullValue();
            }
            else if (value is string text)
            {
                writer.WriteStringValue(text);
            }
            else if (value is bool flag)
            {
                writer.WriteBooleanValue(flag);
            }
            else if (value is int || value is long)
            {
                writer.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (value is double number)
            {
                writer.WriteNumberValue(number);
            }
            else if (value is List<JsonData> list)
            {
                writer.WriteStartArray();
                foreach (JsonData item in list)
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
            }
            else
            {
                // A value that was never given a type is written as an empty object.
                writer.WriteStartObject();
                if (value != null)
                {
                    foreach (KeyValuePair<string, JsonData> pair in (OrderedDictionary<string, JsonData>)value)
                    {
                        writer.WritePropertyName(pair.Key);
                        Write(writer, pair.Value);
                    }
                }
                writer.WriteEndObject();
            }
        }

        private static JsonData Wrap(object item)
        {
            return item == null ? null : item as JsonData ?? new JsonData(item);
        }

        internal static JsonData Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonData data = new JsonData { value = new OrderedDictionary<string, JsonData>() };
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        data[property.Name] = Read(property.Value);
                    }
                    return data;
                case JsonValueKind.Array:
                    JsonData array = new JsonData { value = new List<JsonData>() };
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        ((List<JsonData>)array.value).Add(Read(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return new JsonData(element.GetString());
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out int small))
                    {
                        return new JsonData(small);
                    }
                    if (element.TryGetInt64(out long large))
                    {
                        return new JsonData(large);
                    }
                    return new JsonData(element.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new JsonData(element.GetBoolean());
                default:
                    return null;
            }
        }

        // The object's keys and values, for callers that read it as an IDictionary.
        private IDictionary Dictionary { get { return Object; } }
        ICollection IDictionary.Keys { get { return Dictionary.Keys; } }
        ICollection IDictionary.Values { get { return Dictionary.Values; } }
        bool IDictionary.IsFixedSize { get { return false; } }
        bool IDictionary.IsReadOnly { get { return false; } }
        /// <summary>
        /// Here Count is 0 for a value that is neither an array nor an object, whereas LitJson
        /// throws InvalidOperationException.
        /// </summary>
        int ICollection.Count { get { return (value as ICollection)?.Count ?? 0; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        object IDictionary.this[object key] { get { return Dictionary[key]; } set { Dictionary[key] = Wrap(value); } }
        void IDictionary.Add(object key, object item) { Add((string)key, item); }
        void IDictionary.Clear() { Dictionary.Clear(); }
        bool IDictionary.Contains(object key) { return Dictionary.Contains(key); }
        void IDictionary.Remove(object key) { Dictionary.Remove(key); }
        IDictionaryEnumerator IDictionary.GetEnumerator() { return Dictionary.GetEnumerator(); }
        void ICollection.CopyTo(Array array, int index) { Dictionary.CopyTo(array, index); }
    }

    public class JsonMapper
    {
        /// <summary>
        /// Empty text gives null; text that is not JSON throws.
        /// </summary>
        public static JsonData ToObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return JsonData.Read(document.RootElement);
            }
        }
    }
}
