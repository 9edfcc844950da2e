using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

/// <summary>
/// Read-only result-mix snapshot for one entity's inbound loads.
/// </summary>
[MessageType("LoadStats", Direction.ServerToBrowser)]
public sealed record LoadStats(long EntityId, IReadOnlyList<LoadStat> Stats) : IMessage;
