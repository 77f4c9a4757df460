// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Godot.Collections (Dictionary keeps insertion order, as the engine's does) and JSON over System.Text.Json.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Godot.Collections
{
    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly OrderedDictionary<Variant, Variant> _items = new();

        public int Count => _items.Count;
        public ICollection<Variant> Keys => _items.Keys;
        public void Add(Variant key, Variant value) => _items.Add(key, value);
        public bool ContainsKey(Variant key) => _items.ContainsKey(key);
        public bool Remove(Variant key) => _items.Remove(key);

        public Variant this[Variant key]
        {
            get => _items.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key.AsString());
            set => _items[key] = value;
        }

        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Array : IList<Variant>
    {
        private readonly List<Variant> _items = new();

        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(Variant item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(Variant item) => _items.Contains(item);
        public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(Variant item) => _items.IndexOf(item);
        public void Insert(int index, Variant item) => _items.Insert(index, item);
        public bool Remove(Variant item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}

namespace Godot
{
    using Godot.Collections;

    public partial class Json : RefCounted
    {
        /// <summary>The parsed value (numbers are reals, as in the engine), or Nil when the text is not JSON.</summary>
        public static Variant ParseString(string jsonString)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonString ?? "");
                return Read(doc.RootElement);
            }
            catch (JsonException) { return default; }
        }

        private static Variant Read(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => ReadObject(e),
            JsonValueKind.Array => ReadArray(e),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => default,
        };

        private static Variant ReadObject(JsonElement e)
        {
            var d = new Dictionary();
            foreach (var p in e.EnumerateObject()) d[p.Name] = Read(p.Value);
            return d;
        }

        private static Variant ReadArray(JsonElement e)
        {
            var a = new Array();
            foreach (var item in e.EnumerateArray()) a.Add(Read(item));
            return a;
        }

        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            using var ms = new MemoryStream();
            // Any non-empty indent gives the writer's own two-space indentation, whereas Godot
            // repeats the given indent string once per level.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = indent.Length > 0, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(w, data, sortKeys);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static void Write(Utf8JsonWriter w, Variant v, bool sortKeys)
        {
            switch (v.Obj)
            {
                case null: w.WriteNullValue(); break;
                case bool b: w.WriteBooleanValue(b); break;
                case long l: w.WriteNumberValue(l); break;
                // A whole real below 1e15 prints with one decimal, so 3 gives 3.0. Any other real
                // always gets round-trip digits, because fullPrecision is ignored here. Godot
                // writes those extra digits only when full_precision is set.
                case double d: w.WriteRawValue(d == System.Math.Floor(d) && System.Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture)); break;
                case Dictionary dict:
                    w.WriteStartObject();
                    var pairs = sortKeys ? dict.OrderBy(p => p.Key.AsString(), System.StringComparer.Ordinal) : dict.AsEnumerable();
                    foreach (var p in pairs) { w.WritePropertyName(p.Key.AsString()); Write(w, p.Value, sortKeys); }
                    w.WriteEndObject();
                    break;
                case Array array:
                    w.WriteStartArray();
                    foreach (var item in array) Write(w, item, sortKeys);
                    w.WriteEndArray();
                    break;
                default: w.WriteStringValue(v.AsString()); break;
            }
        }
    }
}
