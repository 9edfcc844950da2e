namespace VelleTia.Bridge.Ipc;

/// <summary>A platform enrollment.</summary>
public sealed record EnrollRequest
{
    /// <summary>The server to enroll with.</summary>
    public string ServerUrl { get; init; } = "";

    /// <summary>The one-time registration code. Never shown by <see cref="ToString"/>.</summary>
    public string Code { get; init; } = "";

    /// <inheritdoc/>
    public override string ToString() => $"EnrollRequest {{ ServerUrl = {ServerUrl}, Code = *** }}";
}

/// <summary>An enrolled platform.</summary>
public sealed record EnrollResult
{
    /// <summary>
    /// The id the server assigned this bridge.
    /// </summary>
    public Guid BridgeId { get; init; }

    /// <summary>
    /// The server the bridge is now enrolled with.
    /// </summary>
    public string ServerUrl { get; init; } = "";

    /// <summary>The bridge id this enrollment replaced, when one was.</summary>
    public string? ReplacedBridgeId { get; init; }
}

/// <summary>Switch updating on or off.</summary>
public sealed record AutoUpdateRequest(bool Enabled);

/// <summary>The answer to an update request.</summary>
public sealed record UpdateNowResult
{
    /// <summary>The version on offer now, or empty when nothing is.</summary>
    public string Version { get; init; } = "";

    /// <summary>When the check was requested.</summary>
    public DateTimeOffset RequestedAt { get; init; }

    /// <summary>
    /// Text to show the user alongside the result.
    /// </summary>
    public string Message { get; init; } = "";
}

/// <summary>A refusal from the tunnel.</summary>
public sealed record IpcTunnelRefusal
{
    /// <summary>
    /// When the tunnel refused.
    /// </summary>
    public DateTimeOffset At { get; init; }

    /// <summary>
    /// The refusal as the tunnel reported it, for display.
    /// </summary>
    public string Message { get; init; } = "";
}
