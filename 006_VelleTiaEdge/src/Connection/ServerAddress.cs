namespace VelleTia.Edge.Connection;

/// <summary>
/// Derives the WebSocket and REST endpoints from one configured server address.
/// <para>
/// TLS is selected by the address scheme (<c>https</c>/<c>wss</c>).
/// </para>
/// </summary>
public sealed class ServerAddress
{
    private readonly Uri _configured;
    private readonly bool _secure;

    private ServerAddress(Uri configured, bool secure)
    {
        _configured = configured;
        _secure = secure;
    }

    public static bool TryParse(string? serverUrl, out ServerAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        bool? secure = uri.Scheme.ToLowerInvariant() switch
        {
            "http" or "ws" => false,
            "https" or "wss" => true,
            _ => null
        };
        // Any other scheme, such as ftp, is rejected and address stays null.
        if (secure is not { } value)
        {
            return false;
        }

        address = new ServerAddress(uri, value);
        return true;
    }

    /// <summary>The agent WebSocket endpoint with no query string.</summary>
    public Uri Socket(string path) => new UriBuilder(_configured)
    {
        Scheme = _secure ? "wss" : "ws",
        Path = path,
        Query = string.Empty
    }.Uri;

    public Uri Http => new UriBuilder(_configured)
    {
        Scheme = _secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
        Path = "/",
        Query = string.Empty
    }.Uri;
}
