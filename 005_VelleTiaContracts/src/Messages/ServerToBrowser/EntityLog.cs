using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

// Named EntityLog (not "EntityChanged"): this is the per-entity change-log
// rollup the details page's Overview tab binds. Full snapshot every time —
// including the empty list after entries age out.
[MessageType("EntityLog", Direction.ServerToBrowser)]
public sealed record EntityLog(
    long EntityId,
    IReadOnlyList<EntityLogEntry> Entries)
    : IMessage;
