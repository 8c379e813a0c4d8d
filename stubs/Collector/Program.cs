// Stand-in for the collector services that receive what the plug-in sends: an HTTP server on
// 127.0.0.1 that decodes and prints remote-write metrics (Snappy, then protobuf WriteRequest) and
// JSON events, with their userspace and stream-key headers.
using System.Net;
using System.Text;
using System.Text.Json;
using Agent.Plugins.Postgresql.Common.Configuration;
using IronSnappy;
using PrometheusGrpc;

const string RemoteWritePath = "/api/public/mcs/v1/metrics-collector/prometheus/remote-write";
const string StreamDataPath = "/api/public/stream-data-collector/v1/stream-data";

// The port comes from the argument, else from the agent stand-in's BaseUri.
var port = args.Length > 0
    ? int.Parse(args[0])
    : new Uri(JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))
        .RootElement.GetProperty("BaseUri").GetString()!).Port;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    listener.Stop();
};
Console.WriteLine($"Collector stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C stops it)");

while (true)
{
    HttpListenerContext context;
    try
    {
        context = await listener.GetContextAsync();
    }
    catch (Exception) when (!listener.IsListening)
    {
        return;
    }

    var request = context.Request;
    using var body = new MemoryStream();
    await request.InputStream.CopyToAsync(body);
    var headers = $"userspace id {request.Headers[CommonConstants.UserspaceHeader]}, " +
                  $"stream key {request.Headers[CommonConstants.StreamKeyHeader]}";
    try
    {
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("POST", RemoteWritePath):
                var writeRequest = WriteRequest.Parser.ParseFrom(Snappy.Decode(body.ToArray()));
                Console.WriteLine($"Metrics ({headers}): {writeRequest.Timeseries.Count} series");
                foreach (var series in writeRequest.Timeseries)
                {
                    var labels = string.Join(", ", series.Labels.Select(label => $"{label.Name}=\"{label.Value}\""));
                    var samples = string.Join(" ", series.Samples.Select(sample => $"{sample.Value} @{sample.Timestamp}"));
                    Console.WriteLine($"  {{{labels}}} {samples}");
                }
                break;
            case ("POST", StreamDataPath):
                Console.WriteLine($"Events ({headers}):\n{Encoding.UTF8.GetString(body.ToArray())}");
                break;
            default:
                context.Response.StatusCode = 404;
                break;
        }
        context.Response.Close();
    }
    catch (ObjectDisposedException)
    {
        // HttpListener has answered this request itself, as with 411 for a POST of no length.
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Bad request to {request.Url}: {ex.Message}");
        context.Response.StatusCode = 400;
        context.Response.Close();
    }
}
