using VelleTia.Edge.Connection;

namespace VelleTia.Edge.Updating;

/// <summary>Decides which update URLs this agent is willing to follow before it downloads anything from them.</summary>
public sealed class UpdateDownloadPolicy
{
    private readonly Uri? _server;

    /// <summary>The usable part of <paramref name="serverUrl" />, parsed once.</summary>
    public UpdateDownloadPolicy(string serverUrl)
    {
        // An unparsable server URL leaves the server null, and every later Authorize call then
        // refuses.
        if (ServerAddress.TryParse(serverUrl, out var address))
        {
            _server = address.Http;
        }
    }

    /// <summary>The server these updates are trusted from, or <see langword="null" /> when none is configured.</summary>
    public Uri? Server => _server;

    /// <summary>Returns the URL to download from, or refuses it with the reason.</summary>
    public Uri Authorize(string url)
    {
        if (_server is null)
        {
            throw new UpdateSourceRefusedException(url, "this agent has no usable Agent:ServerUrl configured (http, https, ws or wss), so it cannot tell which server to trust");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new UpdateSourceRefusedException(url, "it is not an absolute URL");
        }

        // Plain HTTP is accepted only for loopback addresses; every other URL must be HTTPS.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !IsLoopback(uri))
        {
            throw new UpdateSourceRefusedException(url, "it is not HTTPS");
        }

        // The origin check compares scheme, host and port, so a loopback HTTP URL must still match
        // the configured server's scheme.
        if (!SameOrigin(uri, _server))
        {
            throw new UpdateSourceRefusedException(url, $"it does not belong to the configured server ({_server.GetLeftPart(UriPartial.Authority)})");
        }

        return uri;
    }

    private static bool IsLoopback(Uri uri)
    {
        return uri.IsLoopback;
    }

    private static bool SameOrigin(Uri target, Uri server)
    {
        // StrongPort includes the default port, so an explicit :443 and an implicit HTTPS port
        // compare equal.
        return Uri.Compare(target, server, UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.SafeUnescaped,
            StringComparison.OrdinalIgnoreCase) == 0;
    }
}

/// <summary>An update URL the agent refused before downloading from it.</summary>
public sealed class UpdateSourceRefusedException : Exception
{
    public UpdateSourceRefusedException(string url, string reason)
        : base($"Refused to download an update from {url}: {reason}.")
    {
    }
}
