/*
 * Sends Prometheus time series to the metric collector in remote-write form. PushMetrics builds
 * the target URI and a fresh client with userspace and stream headers, and wraps the series in a
 * WriteRequest. SendRequest then encodes that request as protobuf, Snappy-compresses it and posts
 * it.
 */
using Agent.Plugins.Postgresql.Common.Models;
using Google.Protobuf;
using IronSnappy;
using Microsoft.Extensions.Options;
using PrometheusGrpc;

namespace Agent.Plugins.Postgresql.Common.HttpServices.Implementation;

public class MetricCollectorApiHttpService : IMetricCollectorApiHttpService
{
    private const string ProtobufContentType = "application/x-protobuf";

    private const string MetricDataApiUri = "api/public/mcs/v1/metrics-collector/prometheus/remote-write";

    private readonly string _baseUri;
    private readonly IHttpClientFactory _httpClientFactory;

    public MetricCollectorApiHttpService(IHttpClientFactory httpClientFactory, IOptions<Settings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _baseUri = settings.Value.BaseUri;
    }

    public async Task PushMetrics(string streamKey, IEnumerable<TimeSeries> metrics, long userspaceId,
        CancellationToken cancellationToken)
    {
        var uri = new Uri(new Uri(_baseUri), MetricDataApiUri);
        using var client = _httpClientFactory.CreateClient();

        // These headers are set as client defaults, and each call gets its own client from the
        // factory.
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Smon-Userspace-Id", userspaceId.ToString());
        client.DefaultRequestHeaders.TryAddWithoutValidation("x-smon-stream-key", streamKey);

        var request = new WriteRequest();

        request.Timeseries.AddRange(metrics);

        await SendRequest(uri, client, request, cancellationToken);
    }

    private static async Task SendRequest(
        Uri uri,
        HttpClient client,
        WriteRequest request,
        CancellationToken cancellationToken)
    {
        var content = new ByteArrayContent(Snappy.Encode(request.ToByteArray()))
        {
            Headers =
            {
                ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MetricCollectorApiHttpService.ProtobufContentType)
            }
        };

        using var response = await client.PostAsync(uri, content, cancellationToken);
        // A non-success status throws HttpRequestException to the caller; nothing here retries.
        response.EnsureSuccessStatusCode();
    }
}
