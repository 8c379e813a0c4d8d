using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.Common.Services;

/// <summary>
/// Service for sending event about state of resources
/// </summary>
public interface IResourceEventSender
{
    /// <summary>
    /// Method for sending events to resource event saver
    /// </summary>
    Task SendResourceEvents<TResource>(ResourceEventSenderOptions options, IEnumerable<TResource> resources);
}
