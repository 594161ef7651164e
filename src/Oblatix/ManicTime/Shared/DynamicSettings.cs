using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A JSON object of named settings whose entries can be replaced one by one.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _values = string.IsNullOrEmpty(json) ? new JObject() : JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    public DynamicSettings Update(string name, object value)
    {
        _values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
