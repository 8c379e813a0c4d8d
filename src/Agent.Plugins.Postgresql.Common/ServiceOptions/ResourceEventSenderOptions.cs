/*
 * Adds the event batch size and the labels attached to every batch that is sent.
 */
namespace Agent.Plugins.Postgresql.Common.ServiceOptions;

public class ResourceEventSenderOptions : LogOptions
{
	public int SendEventsBatchSize { get; set; }
	public Dictionary<string, string> Labels { get; set; } = new();
}
