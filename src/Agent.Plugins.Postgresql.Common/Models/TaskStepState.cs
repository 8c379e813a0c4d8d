using Agent.Plugins.Postgresql.Common.JsonConverters;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Postgresql.Common.Models
{
    /// <summary>
    /// <see cref="TaskStepState"/>
    /// </summary>
    [JsonConverter(typeof(JsonCamelCaseStringEnumConverter))]
    public enum TaskStepState
    {
        /// <summary>
        /// Empty value.
        /// </summary>
        None = 0,

        /// <summary>
        /// Step start value.
        /// </summary>
        Begin = 1,

        /// <summary>
        /// Step completion value.
        /// </summary>
        End = 2,
    }
}
