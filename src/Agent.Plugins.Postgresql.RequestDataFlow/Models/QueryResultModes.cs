/*
 * Chooses whether a query result is read as one number or as a table.
 */
namespace Agent.Plugins.Postgresql.RequestDataFlow.Models;

public enum QueryResultModes
{
    Number = 0,
    Table = 1
}
