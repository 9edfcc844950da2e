using VelleTia.Contracts.Messages.Common;

namespace VelleTia.Bridge.Configuration;

/// <summary>
/// <c>bridge.json</c>: the server this Bridge connects to, whether it installs updates by itself, and
/// the services it may reach. Stored in snake_case (<c>server_url</c>, <c>auto_update</c>,
/// <c>services</c>).
/// </summary>
public sealed record BridgeConfiguration
{
    /// <summary>The PelvoTor server, or <c>null</c> until the Bridge is enrolled.</summary>
    public string? ServerUrl { get; init; }

    /// <summary>Whether a version PelvoTor assigns is installed without asking; on by default.</summary>
    public bool AutoUpdate { get; init; } = true;

    public IReadOnlyList<BridgeServiceEntry> Services { get; init; } = [];

    /// <summary>The service with this key, or <c>null</c>.</summary>
    public BridgeServiceEntry? Find(Guid serviceKey) =>
        Services.FirstOrDefault(s => s.ServiceKey == serviceKey);

    /// <summary>
    /// The service a person named: by its key when the text is one, otherwise by its alias,
    /// ignoring case and surrounding whitespace.
    /// </summary>
    public BridgeServiceEntry? FindByKeyOrName(string keyOrName) =>
        Guid.TryParse(keyOrName, out var key) && Find(key) is { } byKey
            ? byKey
            : Services.FirstOrDefault(s => string.Equals(s.Name, keyOrName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The services as they are announced to the server.</summary>
    public IReadOnlyList<BridgeService> ToReported() =>
        [.. Services.Select(s => new BridgeService(s.ServiceKey, s.Name, s.Host, s.Port, s.Enabled))];
}

/// <summary>One service in <c>bridge.json</c>; its key names it for good, its alias is for people.</summary>
public sealed record BridgeServiceEntry
{
    public Guid ServiceKey { get; init; }

    public string Name { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public bool Enabled { get; init; } = true;
}
