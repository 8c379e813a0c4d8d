/*
 * Enum converter factory that hands all work to the built-in string enum converter with camel-case
 * naming, so a member such as Begin is written as "begin".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Postgresql.Common.JsonConverters
{
    public class JsonCamelCaseStringEnumConverter : JsonConverterFactory
    {
        private readonly JsonStringEnumConverter _jsonConverter = new(JsonNamingPolicy.CamelCase);

        public override bool CanConvert(Type typeToConvert)
        {
            return _jsonConverter.CanConvert(typeToConvert);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return _jsonConverter.CreateConverter(typeToConvert, options);
        }
    }
}
