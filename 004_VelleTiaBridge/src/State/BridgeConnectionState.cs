namespace VelleTia.Bridge.State;

/// <summary>What the Bridge is doing right now, as reported by <c>status</c> and the state file.</summary>
/// <remarks>
/// Granular enough to say what is actually wrong — "connecting" and "disconnected, retrying" are
/// different operational situations.
/// </remarks>
public enum BridgeConnectionState
{
    /// <summary>The service is up and has not reported anything past the first steps yet.</summary>
    Starting,

    /// <summary>There is no configuration file, or the one there is does not say where the server is.</summary>
    NotConfigured,

    /// <summary>The configuration is there, but this computer has no credential. Run <c>enroll</c>.</summary>
    NotEnrolled,

    /// <summary>The first attempt to reach the server is in progress.</summary>
    Connecting,

    /// <summary>The control channel is up.</summary>
    Connected,

    /// <summary>The control channel is down, and the Bridge is retrying.</summary>
    Disconnected,

    /// <summary>The server no longer knows this computer. Only re-enrolling starts it again.</summary>
    Revoked,

    /// <summary>The service is not running.</summary>
    Stopped,

    /// <summary>
    /// The credential was issued by a different PelvoTor server than the configuration's
    /// <c>server_url</c>.
    /// </summary>
    ServerMismatch,
}
