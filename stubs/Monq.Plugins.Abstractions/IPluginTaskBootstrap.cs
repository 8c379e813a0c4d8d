// Stand-in for the agent's plug-in abstractions package: only what this plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions;

/// <summary>
/// Entry point of a plug-in task: the agent registers its services and dispatches by its command.
/// </summary>
public interface IPluginTaskBootstrap
{
    PluginTask PluginTask { get; }

    void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
}
