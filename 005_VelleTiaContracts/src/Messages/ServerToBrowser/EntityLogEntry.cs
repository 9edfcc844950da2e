using System.Text.Json;
using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

/// <summary>
/// One live log line for an entity. It holds transport fields (<see cref="Seq"/>, <see cref="At"/>,
/// <see cref="Kind"/>, <see cref="Message"/>, <see cref="Level"/>, <see cref="Source"/>) and narrative fields
/// (<see cref="Ts"/>, <see cref="Actor"/>, <see cref="Data"/>, identity/device/error fields).
/// <see cref="EntityLogActor"/> is entity-specific (no login/fqdn).
/// </summary>
public sealed record EntityLogEntry(
    long Seq,
    DateTimeOffset At,
    string Kind,
    LogSource Source,
    LogLevel Level,
    string Message,
    Guid? RequestId = null,
    Guid? RunId = null,
    long? JobId = null,
    string? Ts = null,
    EntityLogActor? Actor = null,
    JsonElement? Data = null,
    long? EntityId = null,
    int ResultType = 1,
    int? DurationSecs = null,
    string? DeviceUser = null,
    string? Dw = null,
    string? SourceError = null);

/// <summary>Actor block for entity log entries; no login/fqdn fields.</summary>
public sealed record EntityLogActor(
    int? UserId = null,
    string? Name = null);
