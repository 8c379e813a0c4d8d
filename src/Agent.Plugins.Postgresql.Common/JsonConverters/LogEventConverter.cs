using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Plugins.Postgresql.Common.Models;

namespace Agent.Plugins.Postgresql.Common.JsonConverters;

/// <summary>
/// Attribute for defining a JSON converter for the LogEvent class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class LogEventJsonConverterAttribute : JsonConverterAttribute
{
    public LogEventJsonConverterAttribute() : base(typeof(LogEventJsonConverter))
    {
        
    }
}

/// <summary>
/// Class responsible for converting objects of type LogEvent to JSON.
/// </summary>
public class LogEventJsonConverter : JsonConverter<LogEvent>
{
    /// <summary>
    /// Deserialization method for LogEvent.
    /// </summary>
    public override LogEvent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only writing is supported, and any attempt to read a LogEvent throws.
        throw new NotImplementedException("Deserialization for the LogEvent class is not implemented.");
    }

    /// <summary>
    /// Serialization method for LogEvent.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, LogEvent value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteString(JsonNamingPolicy.CamelCase.ConvertName("Time"), value.Time);
        writer.WriteString(JsonNamingPolicy.CamelCase.ConvertName("SyncUuid"), value.SyncUuid);
        // Level is written as camel-case text, so LogLevel.Error becomes "error".
        writer.WriteString(JsonNamingPolicy.CamelCase.ConvertName("Level"), JsonNamingPolicy.CamelCase.ConvertName(value.Level.ToString()));

        // Additional messages are serialized with the same options, and their properties are
        // copied flat beside time, syncUuid and level. A null dictionary serializes as null, and
        // EnumerateObject then throws.
        var jsonAdditionalMessages = JsonSerializer.Serialize(value.AdditionalMessages, options);

        using var jsonDocument = JsonDocument.Parse(jsonAdditionalMessages);
        foreach (var property in jsonDocument.RootElement.EnumerateObject())
        {
            property.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}
