namespace CalendarRelay;

/// <summary>What RelayServer gets back for one feed: the body, or an error code for the widget.</summary>
public sealed record FetchResult(byte[]? Body = null, string? Error = null, int? UpstreamStatus = null, string? RetryAfter = null);

/// <summary>Fetches calendar feeds for the relay through one shared HttpClient.</summary>
public sealed class CalendarFetcher : IDisposable
{
    // One byte past RelayServer's 5 MiB cap, so its feed-too-large check still sees an oversize
    // feed without the whole body being read.
    private const int MaxBytes = 5 * 1024 * 1024 + 1;
    private readonly HttpClient client = new();

    public async Task<FetchResult> FetchAsync(string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return new FetchResult(Error: "feed-url");
        // webcal:// is the subscription form of an https feed.
        if (uri.Scheme == "webcal") uri = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps }.Uri;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return new FetchResult(Error: "feed-url");
        try
        {
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var retryAfter = response.Headers.NonValidated.TryGetValues("Retry-After", out var values) ? values.ToString() : null;
                return new FetchResult(Error: "feed-status", UpstreamStatus: (int)response.StatusCode, RetryAfter: retryAfter);
            }
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var memory = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while (memory.Length < MaxBytes
                && (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, MaxBytes - memory.Length)), cancellationToken)) > 0)
                memory.Write(buffer, 0, read);
            return new FetchResult(Body: memory.ToArray());
        }
        // The caller's cancellation is not caught here, so RelayServer can answer 408.
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return new FetchResult(Error: "feed-unreachable");
        }
    }

    public void Dispose() => client.Dispose();
}
