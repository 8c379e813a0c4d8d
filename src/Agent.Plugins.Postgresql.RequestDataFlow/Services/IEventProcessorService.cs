/*
 * Contract for turning a raw query result into event objects, using the given logging options.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;

namespace Agent.Plugins.Postgresql.RequestDataFlow.Services;

public interface IEventProcessorService
{
    Task<IEnumerable<object>> Process(LogOptions options, ExecuteRawQueryResult queryResult);
}
