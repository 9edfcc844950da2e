using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Liveness heartbeat from the agent while processes are running.</summary>
[MessageType("Heartbeat", Direction.AgentToServer)]
public sealed record Heartbeat(
    IReadOnlyList<Guid> RunningSteps,
    int CpuPct,
    int QueueDepth) : IMessage;
