namespace VelleTia.Edge.Connection;

/// <summary>
/// Configuration of the agent connection.
/// </summary>
public sealed class ConnectionOptions
{
    public const string SectionName = "Connection";

    /// <summary>WebSocket path relative to the configured server address.</summary>
    public string Path { get; set; } = "/agent";

    public TimeSpan AckTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Upper bound for the growing wait between reconnect attempts, starting from ReconnectDelay.
    /// </summary>
    public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Number of outbound items grouped per send.
    /// </summary>
    public int OutboundBatchSize { get; set; } = 50;

    /// <summary>Cap on one inbound protocol message.</summary>
    public int MaxMessageBytes { get; set; } = 1_048_576;

    /// <summary>Cap on one outbound protocol message.</summary>
    public int MaxOutboundMessageBytes { get; set; } = 16 * 1024 * 1024;

    /// <summary>
    /// How often the agent checks whether it must re-authenticate.
    /// </summary>
    public TimeSpan ReAuthCheckInterval { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Time allowed after revocation before the socket is closed.
    /// </summary>
    public TimeSpan RevokedCloseGrace { get; set; } = TimeSpan.FromSeconds(2);
}
