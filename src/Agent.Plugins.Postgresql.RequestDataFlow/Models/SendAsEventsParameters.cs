/*
 * Event-sending settings: a batch size (default 100) and labels, both copied into
 * ResourceEventSenderOptions by the mapping profile.
 */
using Agent.Plugins.Postgresql.RequestDataFlow.Configuration;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public class SendAsEventsParameters
{
    public long BatchSize { get; set; } = PluginConstants.DefaultParameterValues.SendEventsBatchSize;
    public Dictionary<string, string> Labels { get; set; } = new();
}
