using System.Net;
using System.Text.Json.Nodes;
using Agent.Plugins.Postgresql.Common.Services.Implementation;
using IronSnappy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Monq.Plugins.Abstractions;
using Newtonsoft.Json;
using Npgsql;
using PrometheusGrpc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Plugins.Postgresql.Tests;

/// <summary>
/// Does the agent's part for a test: both bootstraps registered into one service collection, the
/// task's strategy resolved and run. The HttpClient's primary handler takes the collector's place,
/// and the logs that EventLoggerService writes are recorded.
/// </summary>
public sealed class TestHost : ILoggerProvider, ILogger
{
    public const string RemoteWritePath = "/api/public/mcs/v1/metrics-collector/prometheus/remote-write";

    public List<(HttpRequestMessage Request, byte[] Body)> Requests { get; } = new();
    public List<JsonObject> Logs { get; } = new();
    /// <summary> The collector's status for the request of this number, from 1. </summary>
    public Func<int, HttpStatusCode> Answer { get; set; } = _ => HttpStatusCode.OK;

    public static Dictionary<string, object> Variables(string json, int? port = null)
    {
        var variables = JsonConvert.DeserializeObject<Dictionary<string, object>>(json)!;
        variables.TryAdd("host", Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1");
        variables.TryAdd("port", port ?? int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"));
        variables.TryAdd("username", Environment.GetEnvironmentVariable("PGUSER") ?? "postgres");
        variables.TryAdd("password", Environment.GetEnvironmentVariable("PGPASSWORD") ?? "postgres");
        variables.TryAdd("streamKey", "test-key");
        variables.TryAdd("userspaceId", 7);
        variables.TryAdd("consoleSyncLogLevel", "Debug");
        return variables;
    }

    /// <summary>
    /// Client sessions on the server beside the one asking, read again for a few seconds while
    /// there are more than <paramref name="settled"/>: the backend of a closed connection ends soon after.
    /// </summary>
    public static async Task<long> Sessions(long settled = long.MaxValue)
    {
        var variables = Variables("{}");
        var connectionString = new NpgsqlConnectionStringBuilder
        {
            Host = (string)variables["host"], Port = Convert.ToInt32(variables["port"]), Pooling = false,
            Username = (string)variables["username"], Password = (string)variables["password"]
        }.ConnectionString;
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT count(*) FROM pg_stat_activity WHERE backend_type = 'client backend' AND pid <> pg_backend_pid()", connection);
        for (var attempt = 0; ; attempt++)
        {
            var count = (long)(await command.ExecuteScalarAsync())!;
            if (count <= settled || attempt == 30) return count;
            await Task.Delay(100);
        }
    }

    public async Task Run(string command, Dictionary<string, object> variables)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["BaseUri"] = "http://collector.test/" })
            .Build();
        var services = new ServiceCollection().AddLogging(logging => logging.AddProvider(this));
        services.AddHttpClient();
        services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new Collector(this)));
        var bootstraps = new IPluginTaskBootstrap[] { new RequestDataFlowBootstrap(), new PerformanceMetricsBootstrap() };
        foreach (var bootstrap in bootstraps)
        {
            bootstrap.RegisterServiceProvider(services, configuration);
        }

        var pluginTask = bootstraps.Select(bootstrap => bootstrap.PluginTask).Single(task => task.Command == command);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var strategy = (IPluginTaskStrategy)scope.ServiceProvider.GetRequiredService(pluginTask.StrategyType);
        await strategy.Run(variables, Array.Empty<string>(), CancellationToken.None);
    }

    /// <summary> Every series of the remote-write requests, decoded as a receiver does. </summary>
    public List<TimeSeries> Series() => Requests
        .Where(request => request.Request.RequestUri!.AbsolutePath == RemoteWritePath)
        .SelectMany(request => WriteRequest.Parser.ParseFrom(Snappy.Decode(request.Body)).Timeseries)
        .ToList();

    public JsonObject TaskEnd() => Logs.Last(log => (string?)log["message"] == "end" && log["stepName"] is null);

    ILogger ILoggerProvider.CreateLogger(string categoryName)
        => categoryName == typeof(EventLoggerService).FullName ? this : NullLogger.Instance;

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Logs.Add(JsonNode.Parse(formatter(state, exception))!.AsObject());

    bool ILogger.IsEnabled(LogLevel logLevel) => true;

    IDisposable? ILogger.BeginScope<TState>(TState state) => null;

    void IDisposable.Dispose()
    {
    }

    private sealed class Collector(TestHost host) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            host.Requests.Add((request, await request.Content!.ReadAsByteArrayAsync(cancellationToken)));
            return new HttpResponseMessage(host.Answer(host.Requests.Count));
        }
    }
}
