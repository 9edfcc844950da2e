using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>
/// Discovery failure report.
/// </summary>
[MessageType("DiscoverFailed", Direction.AgentToServer)]
public sealed record DiscoverFailed(
    Guid RequestId,
    long DataSourceId,
    ErrorCode ErrorCode,
    string Message) : IMessage;
