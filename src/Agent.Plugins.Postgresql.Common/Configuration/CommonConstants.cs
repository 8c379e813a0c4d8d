/*
 * Shared constants for the PostgreSQL plugins: HTTP header names, one JSON serializer
 * configuration, and default connection and logging values.
 */
using Agent.Plugins.Postgresql.Common.JsonConverters;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Postgresql.Common.Configuration
{
    public static class CommonConstants
    {
        public const string UserspaceHeader = "X-Smon-Userspace-Id";
        public const string StreamKeyHeader = "x-smon-stream-key";

        /// <summary>
        /// Expression-bodied, so each read builds a new options object; changes a caller makes to
        /// it never leak to other callers. Null properties are omitted on write, names are
        /// camel-cased, and JArray values go through the custom converter.
        /// </summary>
        public static JsonSerializerOptions DefaultJsonSerializerOptions => new()
        {
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new NewtonsoftToSystemTextConverter()
            }
        };

        public static class DefaultParameterValues
        {
            public const int Port = 5432;

            public const SslMode SslModeValue = SslMode.Prefer;

            public const LogLevel SyncLogLevel = LogLevel.Error;
        }
    }
}
