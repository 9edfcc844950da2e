using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>
/// Result of a DISCOVER step, optionally delivered in several parts.
/// </summary>
[MessageType("DiscoverResult", Direction.AgentToServer)]
public sealed record DiscoverResult(
    Guid RunId,
    long DataSourceId,
    IReadOnlyList<DiscoveredObject> Objects,
    int? Part = null,
    int? PartCount = null) : IMessage;
