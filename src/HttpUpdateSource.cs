using System.IO;
using System.Net.Http;

namespace CyleNo.Tray;

/// <summary>
/// The production transport: GETs off the cloud API, downloads into whatever stream
/// the engine hands over. Timeout 30 min — a large installer on a slow line.
/// </summary>
/// <remarks>
/// <c>latest.json</c> fails soft: a network or address failure gives null. The download
/// keeps HTTP's exception. The caller's cancellation flows in through <c>ct</c>.
/// </remarks>
public sealed class HttpUpdateSource(Func<string> baseUrl) : IUpdateSource
{
    /// <summary>
    /// One client for the life of the source, so connections are reused across checks and
    /// downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public async Task<string?> LatestJsonAsync(CancellationToken ct)
    {
        try
        {
            // 404 before the first release, DNS gone on a guest wifi: the same answer —
            // no candidate here.
            using var response = await _http.GetAsync(Resolve("/releases/latest"), ct);
            // Any non-success status, not only 404, reads as no candidate; the body is never
            // inspected here.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or UriFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the check, this throws on a bad status or a foreign host, so a failed download is
    /// never mistaken for an empty one.
    /// </summary>
    public async Task DownloadAsync(string url, Stream destination, CancellationToken ct)
    {
        // Headers-read lets the body stream into destination instead of buffering a whole
        // installer in memory.
        using var response = await _http.GetAsync(Resolve(url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(ct);
        await body.CopyToAsync(destination, ct);
    }

    // url is whatever the server said: normally a bare path, but it may also be absolute.
    // An absolute url is taken as is, but only on the one host we asked — following a
    // "download" off onto someone else's host would serve bytes under the wrong name.
    // A bare path parses as a file:// uri on Unix, so that scheme is resolved against the
    // base like any other path.
    private Uri Resolve(string path)
    {
        var baseUri = new Uri((baseUrl() ?? throw new InvalidOperationException(
            "HttpUpdateSource: no server url")).TrimEnd('/') + "/");
        if (Uri.TryCreate(path, UriKind.Absolute, out var already) && already.Scheme != Uri.UriSchemeFile)
        {
            // Only the host is compared; scheme and port may still differ from the base.
            if (already.Host != baseUri.Host)
                throw new InvalidOperationException($"HttpUpdateSource: refusing foreign host {already.Host}");
            return already;
        }
        return new Uri(baseUri, path.TrimStart('/'));
    }
}
