using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

/// <summary>
/// Step lifecycle event, projected 1:1 to a dashboard card.
/// <para>
/// v1 mirrors what <see cref="Common.RunSummary"/> carries — the per-step fields a card
/// renders (agent, timing, status, last error, affected-row counts, attachment output
/// ids) plus the linkage to the run, request, and batch. Per-step metadata that wasn't
/// useful on a card (the full bulk-copy input/staging inventories, base64-encoded) is
/// not carried; renderers that need it can request a fresh snapshot via
/// <see cref="Common.RunSummary"/>.
/// </para>
/// </summary>
/// <remarks>
/// Replaces <c>installer/contracts.md</c> §2.12 <c>load.stat</c>.
/// </remarks>
public sealed record LoadStat(
    Guid RequestId,
    Guid RunId,
    string Step,
    RunStatus Status,
    DateTimeOffset QueuedAt,
    long? JobId = null,
    long? StatementId = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    long? DurationMs = null,
    long? Rows = null,
    long? RowsRead = null,
    long? RowsWritten = null,
    long? Bytes = null,
    Guid? AgentId = null,
    string? Agent = null,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    IReadOnlyList<long>? OutputIds = null);
