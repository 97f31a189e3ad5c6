using System.IO;

namespace CyleNo.Tray;

/// <summary>Where update metadata and installers come from.</summary>
public interface IUpdateSource
{
    /// <summary>
    /// Null means no candidate, whatever the reason.
    /// </summary>
    Task<string?> LatestJsonAsync(CancellationToken ct);
    Task DownloadAsync(string url, Stream destination, CancellationToken ct);
}
