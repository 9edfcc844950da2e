using VelleTia.Contracts.Serialization;
using VelleTia.Contracts.Messages.Common;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>
/// Bridge services reported by the agent.
/// </summary>
[MessageType("BridgeServicesReported", Direction.AgentToServer)]
public sealed record BridgeServicesReported(IReadOnlyList<BridgeService> Services)
    : IMessage;
