using System.Text.Json.Nodes;
using Xunit;

namespace Agent.Plugins.Postgresql.Tests;

public class RequestDataFlowTests
{
    private const string Command = "postgreSqlRequest";
    private const string ThreeRows = "SELECT * FROM (VALUES ('apples', 3, 'fruit'), ('bread', 1, 'bakery'), ('milk', NULL, 'dairy')) AS t(name, amount, category)";
    private readonly TestHost _host = new();

    [Fact]
    public async Task Rows_are_sent_as_events_in_batches()
    {
        var sessions = await TestHost.Sessions();
        await _host.Run(Command, TestHost.Variables($$"""
            { "dbName": "postgres", "query": "{{ThreeRows}}", "sendAsEvents": { "batchSize": 2, "labels": { "source": "test" } } }
            """));

        Assert.Equal(2, _host.Requests.Count);
        Assert.All(_host.Requests, request =>
        {
            Assert.Equal("/api/public/stream-data-collector/v1/stream-data", request.Request.RequestUri!.AbsolutePath);
            Assert.Equal("7", request.Request.Headers.GetValues("X-Smon-Userspace-Id").Single());
            Assert.Equal("test-key", request.Request.Headers.GetValues("x-smon-stream-key").Single());
        });
        var events = _host.Requests.Select(request => JsonNode.Parse(request.Body)!.AsArray().Single()!).ToList();
        Assert.Equal("test", (string?)events[0]["labels"]!["source"]);
        var rows = events.SelectMany(e => e["requestedData"]!.AsArray()).ToList();
        Assert.Equal(new[] { 2, 1 }, events.Select(e => e["requestedData"]!.AsArray().Count));
        Assert.Equal("apples", (string?)rows[0]!["name"]);
        Assert.Equal(3, (int?)rows[0]!["amount"]);
        Assert.True(rows[2]!.AsObject().ContainsKey("amount"));
        Assert.Null(rows[2]!["amount"]);
        Assert.Equal(3, (int?)_host.TaskEnd()["sentEventsCount"]);
        Assert.True(await TestHost.Sessions(sessions) <= sessions, "the task's connection stayed open");
    }

    [Fact]
    public async Task Rows_are_sent_as_metrics_with_the_response_time()
    {
        await _host.Run(Command, TestHost.Variables($$"""
            {
              "dbName": "postgres", "query": "{{ThreeRows}}", "sendAs": "Metrics", "sendQueryResponseTime": true,
              "queryResponseTimeMetric": { "labels": { "kind": "timing" } },
              "sendAsMetrics": {
                "metricNameSuffix": "items amount", "labels": { "source": "test" },
                "tableConversion": { "valueColumn": "AMOUNT", "labelColumns": ["name", "category"] }
              }
            }
            """));

        var series = _host.Series();
        var responseTime = Assert.Single(series, s => s.Labels[0].Value == "pg_mon_query_response_time");
        Assert.Equal("kind=timing", string.Join(",", responseTime.Labels.Skip(1).Select(l => $"{l.Name}={l.Value}")));
        var rows = series.Where(s => s.Labels[0].Value == "pg_mon_items_amount").ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal("__name__=pg_mon_items_amount,name=apples,category=fruit,source=test",
            string.Join(",", rows[0].Labels.Select(l => $"{l.Name}={l.Value}")));
        Assert.Equal(3, rows[0].Samples.Single().Value);
        Assert.True(double.IsNaN(rows[2].Samples.Single().Value));
        Assert.Equal(3, (int?)_host.TaskEnd()["sentMetricsCount"]);
    }

    [Fact]
    public async Task An_empty_query_fails_validation_and_sends_nothing()
    {
        await _host.Run(Command, TestHost.Variables("""{ "dbName": "postgres", "query": "" }"""));

        var fail = _host.Logs.Single(log => (string?)log["stepName"] == "validateParams" && (string?)log["level"] == "error");
        Assert.Equal("'Query' must not be empty.", (string?)fail["Query"]);
        Assert.Empty(_host.Requests);
        Assert.Equal("error", (string?)_host.TaskEnd()["level"]);
    }

    [Fact]
    public async Task A_failing_query_fails_the_task_and_leaves_no_connection_open()
    {
        var sessions = await TestHost.Sessions();
        await _host.Run(Command, TestHost.Variables("""{ "dbName": "postgres", "query": "SELECT nope" }"""));

        Assert.Contains(_host.Logs, log => (string?)log["stepName"] == "executeQuery" && (string?)log["level"] == "error");
        Assert.Empty(_host.Requests);
        Assert.Equal("error", (string?)_host.TaskEnd()["level"]);
        Assert.True(await TestHost.Sessions(sessions) <= sessions, "the task's connection stayed open");
    }

    [Fact]
    public async Task A_value_column_missing_from_several_columns_fails_metrics_processing()
    {
        await _host.Run(Command, TestHost.Variables($$"""
            { "dbName": "postgres", "query": "{{ThreeRows}}", "sendAs": "Metrics", "sendAsMetrics": { "tableConversion": { "valueColumn": "price" } } }
            """));

        Assert.Contains(_host.Logs, log => (string?)log["stepName"] == "metricsProcessing"
                                           && (string?)log["error"] == "ValueColumn 'price' not found in result.");
        Assert.Empty(_host.Requests);
        Assert.Equal("error", (string?)_host.TaskEnd()["level"]);
    }

    [Fact]
    public async Task A_row_whose_value_is_not_a_number_is_skipped_and_traced_under_its_step()
    {
        await _host.Run(Command, TestHost.Variables("""
            { "dbName": "postgres", "query": "SELECT * FROM (VALUES ('abc'), ('2')) AS t(value)", "sendAs": "Metrics", "consoleSyncLogLevel": "Trace" }
            """));

        Assert.Equal(2, _host.Series().Single().Samples.Single().Value);
        Assert.Contains(_host.Logs, log => (string?)log["stepName"] == "metricsProcessing" && log["stepTimeElapsedMs"] is null
                                           && (string?)log["level"] == "error");
    }
}
