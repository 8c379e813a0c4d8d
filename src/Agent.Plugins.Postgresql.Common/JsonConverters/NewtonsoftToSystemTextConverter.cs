using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Agent.Plugins.Postgresql.Common.JsonConverters;

/// <summary>
/// Class for decoding JsonDocument from a string and writing it to Utf8JsonWriter
/// </summary>
public class NewtonsoftToSystemTextConverter : JsonConverter<JArray>
{
    /// <summary>
    /// Deserialization method for JArray.
    /// </summary>
    public override JArray Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Reading is not supported and always throws.
        throw new NotImplementedException("Deserialization for the LogEvent class is not implemented.");
    }

    /// <summary>
    /// Method for decoding a Json string into a JsonDocument and writing it to Utf8JsonWriter
    /// </summary>
    public override void Write(Utf8JsonWriter writer, JArray value, JsonSerializerOptions options)
    {
        // The array's text is parsed, so the writer receives the nested array elements.
        var jsonString = value.ToString();

        using var jsonDocument = JsonDocument.Parse(jsonString);

        jsonDocument.WriteTo(writer);
    }
}
