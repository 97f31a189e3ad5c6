namespace CyleNo.Tray;

/// <summary>
/// The browser twin of the server address — the portal, not the API behind it. A leading <c>api.</c> is stripped
/// from the host once; any other address only has the local API port mapped to the local web port.
/// </summary>
public static class WebUrl
{
    public static string From(string serverUrl, string path = "")
    {
        var baseUrl = serverUrl.TrimEnd('/');
        // An unparsable address is returned trimmed, with no mapping.
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var u))
        {
            if (u.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first four characters go, e.g. "api.example.com" becomes "example.com";
                // "api.api.x" becomes "api.x".
                var builder = new UriBuilder(u) { Host = u.Host[4..] };
                if (u.IsDefaultPort) builder.Port = -1; // don't smuggle :443 into the opened URL
                baseUrl = builder.Uri.ToString().TrimEnd('/');
            }
            else
            {
                // A plain text replace, so ":5249" anywhere in the address, path included, is
                // rewritten.
                baseUrl = baseUrl.Replace(":5249", ":3000"); // accommodate all local envs
            }
        }

        // path is appended as given, so it should start with "/".
        return baseUrl + path;
    }
}
