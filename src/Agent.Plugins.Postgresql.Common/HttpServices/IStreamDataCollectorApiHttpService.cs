using System.Collections;

namespace Agent.Plugins.Postgresql.Common.HttpServices;

/// <summary>
/// Service for working with resource event saver
/// </summary>
public interface IStreamDataCollectorApiHttpService
{
    /// <summary>
    /// Method for sending events to resource event saver
    /// </summary>
    Task PushEvents(string streamKey, ArrayList events, long userspaceId, CancellationToken cancellationToken);
}
