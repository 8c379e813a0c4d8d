using System.Collections;
using System.Net.Http.Json;
using Agent.Plugins.Postgresql.Common.Configuration;
using Agent.Plugins.Postgresql.Common.Models;
using Microsoft.Extensions.Options;

namespace Agent.Plugins.Postgresql.Common.HttpServices.Implementation;

/// <summary>
/// Posts events as a JSON array to the stream data collector.
/// </summary>
public class StreamDataCollectorApiHttpService : IStreamDataCollectorApiHttpService
{
    /// <summary>
    /// The path has no leading slash and resolves against the base URI in the same way as the
    /// metrics path.
    /// </summary>
    private const string StreamDataApiUri = "api/public/stream-data-collector/v1/stream-data";

    private readonly string _baseUri;
    private readonly IHttpClientFactory _httpClientFactory;

    public StreamDataCollectorApiHttpService(IHttpClientFactory httpClientFactory, IOptions<Settings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _baseUri = settings.Value.BaseUri;
    }

    public async Task PushEvents(string streamKey, ArrayList events, long userspaceId, CancellationToken cancellationToken)
    {
        var uri = new Uri(new Uri(_baseUri), StreamDataApiUri);
        // A new client is taken from the factory for each push and disposed when it returns.
        using var client = _httpClientFactory.CreateClient();

        client.DefaultRequestHeaders.TryAddWithoutValidation(CommonConstants.UserspaceHeader, userspaceId.ToString());
        client.DefaultRequestHeaders.TryAddWithoutValidation(CommonConstants.StreamKeyHeader, streamKey);

        // The ArrayList elements are typed object, so each is serialized by its runtime type under
        // the shared options.
        using var response = await client.PostAsJsonAsync(uri, events, CommonConstants.DefaultJsonSerializerOptions, cancellationToken);
        // Any non-success status throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();
    }
}
