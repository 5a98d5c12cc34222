namespace BeldeBex.Models
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;

    /// <summary>
    /// The top-level values of one JSON file, read through the shared serializer options. Settings,
    /// Access, Game and Maintenance each keep one.
    /// </summary>
    internal class JsonValues
    {
        private Dictionary<string, JsonElement> _values = new Dictionary<string, JsonElement>();

        public void Load(string path)
        {
            _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;
        }

        /// <summary>
        /// A missing key, or a null value, gives default.
        /// </summary>
        public T? Get<T>(string key)
        {
            return _values.TryGetValue(key, out JsonElement value) && value.ValueKind != JsonValueKind.Null
                ? value.Deserialize<T>(Settings.JsonSerializerOptions)
                : default;
        }

        public void Set<T>(string key, T value)
        {
            _values[key] = JsonSerializer.SerializeToElement(value, Settings.JsonSerializerOptions);
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
