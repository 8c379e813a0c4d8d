// Stand-in for the agent's plug-in abstractions package: only what this plug-in calls.
namespace Monq.Plugins.Abstractions.Models;

/// <summary>
/// A task of the plug-in: its display name, the command the agent dispatches by, and the strategy
/// type that runs it.
/// </summary>
public record PluginTask(string Name, string Command, Type StrategyType);
