using Agent.Plugins.Postgresql.Common.Models;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Npgsql;

namespace Agent.Plugins.Postgresql.Common.Services;

/// <summary>
/// Service for executing raw SQL queries.
/// </summary>
public interface IRawSqlService
{
    /// <summary>
    /// Connection to PostgreSQL.
    /// </summary>
    Task<NpgsqlConnection> Connect(RawSqlConnectionOptions options);

    /// <summary>
    /// Executes a SQL query with the ability to retrieve result rows.
    /// </summary>
    Task<ExecuteRawQueryResult> ExecuteQuery(LogOptions options, NpgsqlConnection connection, string sqlQuery);
}
