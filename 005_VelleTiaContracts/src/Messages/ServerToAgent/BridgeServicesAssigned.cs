using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server-to-agent message assigning bridge services. A sender that omits Entity still produces a
/// valid message, with Entity left null.
/// </summary>
[MessageType("BridgeServicesAssigned", Direction.ServerToAgent)]
public sealed record BridgeServicesAssigned(
    IReadOnlyList<BridgeServiceAssignment> Services,
    // BridgeEntity snapshot for the agent. Optional so a sender that does not
    // provide it keeps the old contract.
    BridgeEntity? Entity = null) : IMessage;
