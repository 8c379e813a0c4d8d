/*
 * Wraps one batch of request data and a label map in an event stamped with the sender's sync id
 * and creation time.
 */
using System.Text.Json.Serialization;
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.Common.Models;

public class RequestDataEvent<TRequestData> : EventBase
{
	[JsonPropertyName("requestedData")]
	public List<TRequestData> RequestData { get; set; }
	
	[JsonPropertyName("labels")]
	public IDictionary<string, string> Labels { get; set; }
	
	public RequestDataEvent(ResourceEventSenderOptions options, List<TRequestData> requestData, Dictionary<string, string> labels) : base(options.SyncUuid)
	{
		RequestData = requestData;
		// Stores the passed dictionary itself, so events built from the same options share one
		// labels instance.
		Labels = labels;
	}
}
