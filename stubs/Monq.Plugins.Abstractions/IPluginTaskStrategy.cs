// Stand-in for the agent's plug-in abstractions package: only what this plug-in calls.
namespace Monq.Plugins.Abstractions;

/// <summary>
/// Runs a task with the variables that the agent hands in.
/// </summary>
public interface IPluginTaskStrategy
{
    Task<IDictionary<string, object>> Run(
        IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken);
}
