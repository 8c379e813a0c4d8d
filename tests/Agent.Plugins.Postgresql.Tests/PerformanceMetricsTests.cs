using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Agent.Plugins.Postgresql.Tests;

public class PerformanceMetricsTests
{
    private const string Command = "postgreSqlPerformanceMetrics";
    private readonly TestHost _host = new();

    [Fact]
    public async Task Every_default_metric_is_sent_from_the_live_server()
    {
        await _host.Run(Command, TestHost.Variables("""{ "labels": { "env": "test" } }"""));

        var series = _host.Series();
        Assert.Equal(new[]
        {
            "pg_mon_database_size_bytes", "pg_mon_locks_count", "pg_mon_postmaster_start_time_seconds",
            "pg_mon_replication_lag", "pg_mon_stat_activity_count", "pg_mon_stat_activity_max_tx_duration",
            "pg_mon_stat_database_blks_hit", "pg_mon_stat_database_blks_read", "pg_mon_stat_database_deadlocks", "pg_mon_up"
        }, series.Select(s => s.Labels[0].Value).Distinct());
        Assert.All(series, s => Assert.Contains(s.Labels, l => l.Name == "env" && l.Value == "test"));
        Assert.Equal(1, series.Single(s => s.Labels[0].Value == "pg_mon_up").Samples.Single().Value);
        Assert.Equal("information", (string?)_host.TaskEnd()["level"]);
    }

    [Fact]
    public async Task An_unknown_metric_is_logged_while_the_rest_is_sent()
    {
        await _host.Run(Command, TestHost.Variables("""{ "metrics": ["pg_mon_nope", "pg_mon_up"] }"""));

        Assert.Equal("pg_mon_nope", (string?)_host.Logs[0]["metrics"]![0]);

        Assert.Contains(_host.Logs, log => (string?)log["unknownMetric"] == "pg_mon_nope" && (string?)log["level"] == "error");
        Assert.Equal("pg_mon_up", _host.Series().Single().Labels[0].Value);
        Assert.Equal(1, (int?)_host.TaskEnd()["sentMetricCount"]);
    }

    [Fact]
    public async Task Without_a_server_only_pg_mon_up_is_sent_as_zero()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await _host.Run(Command, TestHost.Variables("{}", closedPort));

        var series = Assert.Single(_host.Series());
        Assert.Equal("pg_mon_up", series.Labels[0].Value);
        Assert.Equal(0, series.Samples.Single().Value);
    }

    [Fact]
    public async Task A_malformed_scrape_timeout_fails_validation()
    {
        await _host.Run(Command, TestHost.Variables("""{ "scrapeTimeout": "10x" }"""));

        var fail = _host.Logs.Single(log => (string?)log["stepName"] == "validateParams" && (string?)log["level"] == "error");
        Assert.Equal("incorrect timeout format", (string?)fail["ScrapeTimeout"]);
        Assert.Empty(_host.Requests);
    }

    [Fact]
    public async Task A_failed_page_is_sent_again_until_the_collector_takes_it()
    {
        _host.Answer = number => number == 1 ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;

        await _host.Run(Command, TestHost.Variables("""{ "metrics": ["pg_mon_up"], "writeMinBackoff": "10ms" }"""));

        Assert.Equal(2, _host.Requests.Count);
        Assert.Equal(_host.Requests[0].Body, _host.Requests[1].Body);
        Assert.Equal("information", (string?)_host.TaskEnd()["level"]);
    }

    [Fact]
    public async Task Sending_fails_once_the_write_timeout_has_passed()
    {
        _host.Answer = _ => HttpStatusCode.InternalServerError;

        await _host.Run(Command, TestHost.Variables("""
            { "metrics": ["pg_mon_up"], "writeTimeout": "2s", "writeMinBackoff": "100ms", "writeMaxBackoff": "200ms" }
            """));

        Assert.InRange(_host.Requests.Count, 2, 22);
        Assert.Contains(_host.Logs, log => (string?)log["stepName"] == "sendMetrics" && (string?)log["message"] == "end"
                                           && (string?)log["level"] == "error");
        Assert.Equal("error", (string?)_host.TaskEnd()["level"]);
    }
}
