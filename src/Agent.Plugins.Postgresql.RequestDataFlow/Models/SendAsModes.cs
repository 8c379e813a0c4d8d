/*
 * Chooses whether query results are sent as events or as metrics.
 */
namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public enum SendAsModes
{
    Events = 0,
    Metrics = 1
}
