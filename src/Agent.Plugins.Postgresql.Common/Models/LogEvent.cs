/*
 * A log record built from LogOptions that carries a level and a key-value bag of extra messages;
 * the two-argument constructor seeds that bag under the "message" key.
 */
using System.Text.Json.Serialization;
using Agent.Plugins.Postgresql.Common.JsonConverters;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Microsoft.Extensions.Logging;

namespace Agent.Plugins.Postgresql.Common.Models;

[LogEventJsonConverter]
public class LogEvent : EventBase
{
	public IDictionary<string, object> AdditionalMessages { get; init; } = new Dictionary<string, object>();

	[JsonConverter(typeof(JsonCamelCaseStringEnumConverter))]
	public LogLevel Level { get; init; }
	
	public LogEvent(LogOptions options) : base(options.SyncUuid)
	{
	}

	public LogEvent(LogOptions options, object message) : this(options)
	{
		// Dictionary.Add throws on a duplicate key, so no later code can add a second "message"
		// entry.
		AdditionalMessages.Add("message", message);
	}
}
