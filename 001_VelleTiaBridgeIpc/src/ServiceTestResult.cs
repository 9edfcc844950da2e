namespace VelleTia.Bridge.Ipc;

/// <summary>What a service test found.</summary>
public sealed record ServiceTestResult
{
    /// <summary>
    /// The service this test was run against.
    /// </summary>
    public IpcService Service { get; init; } = new();

    /// <summary>The service was reachable.</summary>
    public bool Reachable { get; init; }

    /// <summary>
    /// Time the test took, in milliseconds.
    /// </summary>
    public long ElapsedMs { get; init; }

    public string Message { get; init; } = "";
}
