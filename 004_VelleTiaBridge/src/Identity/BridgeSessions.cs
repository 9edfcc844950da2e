using VelleTia.Edge.Connection;
using VelleTia.Edge.Identity;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using Microsoft.Extensions.Options;
using VelleTia.Bridge.State;

namespace VelleTia.Bridge.Identity;

/// <summary>Turns the files on disk into a session the agent can connect with.</summary>
/// <remarks>
/// Everything that can disagree about identity lives here - the server address the administrator
/// wrote down, the one the credential server recorded, which bridge the token was issued for and
/// whether the orchestrator has since revoked it.
/// </remarks>
public sealed class BridgeSessions : IAgentTokenProvider
{
    private readonly BridgePaths _paths;
    private readonly IDeviceCredentialStore _store;
    private readonly IHttpClientFactory _clients;
    private readonly IOptions<IdentityOptions> _identity;
    private readonly TimeProvider _time;
    private readonly ILoggerFactory _loggers;
    private readonly CredentialServer _credentialServer;
    private readonly InstallerServerHint _hint;
    /// <summary>
    /// Volatile because Current and GetAsync read it while Resolve replaces it.
    /// </summary>
    private volatile BridgeSession? _current;

    /// <summary>Why the current session is no longer usable, once one has been.</summary>
    private string? _lastRevocation;

    public BridgeSessions(
        BridgePaths paths,
        IDeviceCredentialStore store,
        IHttpClientFactory clients,
        IOptions<IdentityOptions> identity,
        TimeProvider time,
        ILoggerFactory loggers)
    {
        _paths = paths;
        _store = store;
        _clients = clients;
        _identity = identity;
        _time = time;
        _loggers = loggers;
        _credentialServer = new CredentialServer(paths);
        _hint = InstallerServerHint.For(paths);
    }

    /// <summary>The session built from what is on disk right now, or <c>null</c> when there is none to use.</summary>
    public BridgeSession? Current => _current;

    /// <summary>The server every connection goes to.</summary>
    public VelleTia.Edge.Connection.ServerAddress? Server => _current?.Server;

    /// <summary>
    /// Works out what the Bridge should be doing now: connect to a server, or report honestly
    /// that it cannot, and why.
    /// </summary>
    public SessionResolution Resolve(BridgeConfiguration? configuration)
    {
        if (configuration is null)
        {
            return SessionResolution.Waiting(
                BridgeConnectionState.NotConfigured,
                $"The configuration file {_paths.ConfigurationFile} is missing or not valid.");
        }

        if (!ServerAddress.TryParse(configuration.ServerUrl, out var server))
        {
            return SessionResolution.Waiting(
                BridgeConnectionState.NotConfigured,
                "No server_url is configured. Run 'enroll --server <url> " +
                "--code <enrollment code>'.");
        }

        CredentialStamp? stamp;
        try
        {
            stamp = CredentialStamp.Of(_paths.CredentialFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SessionResolution.Waiting(
                BridgeConnectionState.Connecting,
                $"The device credential {_paths.CredentialFile} could not be read: {ex.Message}");
        }

        // No credential file: a revocation seen on the session being dropped is captured first,
        // because clearing _current would otherwise lose its reason.
        if (stamp is null)
        {
            var last = _current;
            if (last?.Revocation is { IsRevoked: true } revoked)
            {
                _lastRevocation = revoked.Reason;
            }

            _current = null;
            // Without a credential the installer hint must not keep naming a bridge.
            _hint.ForgetBridge();
            return _lastRevocation is null
                ? SessionResolution.Waiting(
                    BridgeConnectionState.NotEnrolled,
                    "This Bridge is not enrolled. Generate an enrollment code for a bridge in " +
                    "PelvoTor and run 'enroll --server <url> --code <enrollment code>'.")
                : SessionResolution.Waiting(
                    BridgeConnectionState.Revoked,
                    $"{_lastRevocation} Run 'enroll' with a new enrollment code to connect again.");
        }

        // Reused only when both the configured address and the credential file are unchanged;
        // otherwise the session and its token provider are rebuilt.
        if (_current is { } reusable && reusable.ServerUrl == configuration.ServerUrl && reusable.Stamp == stamp)
        {
            if (reusable.Revocation.IsRevoked)
            {
                // Set so the Revoked state survives if the revoked credential is deleted
                // afterwards.
                _lastRevocation = reusable.Revocation.Reason;
                return SessionResolution.Waiting(
                    BridgeConnectionState.Revoked,
                    $"{reusable.Revocation.Reason} Run 'enroll' with a new enrollment code.");
            }

            return SessionResolution.Ready(reusable);
        }

        // Checked before reading the credential, so a credential issued by one server is never
        // presented to another.
        var mismatch = _credentialServer.Mismatch(configuration.ServerUrl);
        if (mismatch is not null)
        {
            _current = null;
            return SessionResolution.Waiting(BridgeConnectionState.ServerMismatch, mismatch);
        }

        DeviceCredential? credential;
        try
        {
            credential = _store.Read();
        }
        catch (DeviceCredentialUnreadableException ex)
        {
            // Unlike an unreadable file, a file that reads but cannot be decoded is taken as not
            // enrolled.
            return SessionResolution.Waiting(BridgeConnectionState.NotEnrolled, ex.Message);
        }

        // The bridge id has to be a GUID because it becomes the agent id of the session.
        if (credential is null || !Guid.TryParse(credential.DeviceId, out var bridgeId))
        {
            return SessionResolution.Waiting(
                BridgeConnectionState.NotEnrolled,
                "The stored device credential has no valid bridge id. Run 'enroll' again.");
        }

        var revocation = new AgentRevocation(_store, _loggers.CreateLogger<AgentRevocation>());
        var orchestrator = new OrchestratorIdentityClient(
            _clients, configuration.ServerUrl, _loggers.CreateLogger<OrchestratorIdentityClient>());
        var tokens = new AgentTokenProvider(
            _store, orchestrator, revocation, _identity, _time, _loggers.CreateLogger<AgentTokenProvider>());

        var session = new BridgeSession(configuration.ServerUrl, server, stamp, bridgeId, revocation, tokens);
        _current = session;
        // A freshly built session means a new identity, so any earlier revocation no longer
        // applies.
        _lastRevocation = null;
        _hint.Remember(configuration.ServerUrl, bridgeId);
        return SessionResolution.Ready(session);
    }

    /// <summary>
    /// Whether <paramref name="session"/> still describes what is on disk, or whether what just
    /// connected holds an identity the administrator has replaced.
    /// </summary>
    public bool StillCurrent(BridgeSession session, BridgeConfiguration? configuration)
    {
        // A null configuration or a changed server_url counts as replaced.
        if (configuration?.ServerUrl != session.ServerUrl)
        {
            return false;
        }

        try
        {
            return CredentialStamp.Of(_paths.CredentialFile) == session.Stamp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is not evidence of replacement: it may simply be mid-write.
            return true;
        }
    }

    /// <summary>
    /// Always asks the session current at call time, so a token request after re-enrollment uses
    /// the new identity; with no session it throws.
    /// </summary>
    public Task<AccessToken> GetAsync(CancellationToken cancellationToken) =>
        (_current ?? throw new ReinstallRequiredException("This Bridge has no identity: it is not enrolled."))
        .Tokens
        .GetAsync(cancellationToken);
}

/// <summary>One Bridge's identity, settled by reading what is on disk rather than remembering what was.</summary>
/// <remarks>
/// <paramref name="ServerUrl"/> is what the administrator wrote and <paramref name="Server"/> the
/// same thing parsed.
/// </remarks>
public sealed record BridgeSession(
    string ServerUrl,
    ServerAddress Server,
    CredentialStamp Stamp,
    Guid BridgeId,
    AgentRevocation Revocation,
    IAgentTokenProvider Tokens) : IAgentIdentity
{
    /// <summary>
    /// The bridge id doubles as the agent id for identity purposes.
    /// </summary>
    public Guid AgentId => BridgeId;
}

/// <summary>The facts about one file that decide whether a connection should be reused or built again.</summary>
/// <remarks>
/// The last write time by itself is not enough: a file replaced within the timestamp's resolution
/// would read as unchanged and a replaced credential would leave the Bridge holding an identity its
/// administrator had already thrown away.
/// </remarks>
public sealed record CredentialStamp(DateTime LastWriteUtc, long Length, string Sha256)
{
    public static CredentialStamp? Of(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }

        byte[] content;
        try
        {
            // The file can vanish between the existence check and the read; that is treated the
            // same as never having been there.
            content = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }

        // Hashing the content catches a replacement of equal length written within the timestamp's
        // resolution.
        return new CredentialStamp(
            info.LastWriteTimeUtc, content.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)));
    }
}
