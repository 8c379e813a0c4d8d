/*
 * Carries one query's elapsed time, column schema and rows as object lists, with all three
 * defaulting to zero or empty values.
 */
using Npgsql.Schema;

namespace Agent.Plugins.Postgresql.Common.Models;

public class ExecuteRawQueryResult {
    public TimeSpan ResponseTime { get; set; } = TimeSpan.Zero;
    public IEnumerable<NpgsqlDbColumn> ColumnSchema { get; set; } = Enumerable.Empty<NpgsqlDbColumn>();
    public IEnumerable<IEnumerable<object>> Result { get; set; } = Enumerable.Empty<IEnumerable<object>>();
}
