using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server asks the agent for a paging slice of its LOCAL rolling log files
/// (server or services). Server-only diagnostics — the customer UI never sees
/// these filters.
///
/// Paging is keyed on timestamp, not byte offset, so rotation/pruning between
/// two calls can never cause gaps or duplicates. Walk backwards: start with
/// <see cref="Before"/> = null (newest page), feed the response's OldestTimestamp
/// into the next call's <see cref="Before"/>, until either the desired depth is
/// reached or the response's <c>Truncated</c> flag flips to false.
/// </summary>
/// <param name="File">
/// Which channel to read. Exact form is <c>"server-YYYYMMDD.log"</c> or
/// <c>"services-YYYYMMDD.log"</c> (optionally suffixed with <c>.N</c> for an
/// intra-day rollover, e.g. <c>"server-20260505.log.2"</c>). Null = every
/// local log file the agent currently has on disk, newest first.
/// </param>
/// <param name="Before">
/// Exclusive upper-bound Unix-epoch milliseconds. Entries with
/// <c>TimestampUnixMs &gt;= Before</c> are excluded from the response. Default
/// null is interpreted as <see cref="DateTimeOffset.UtcNow"/> at the moment
/// the agent processes the request — i.e. "most recent page". Must be the
/// response's <c>OldestTimestamp</c> (or any older value) on a follow-up call.
/// </param>
/// <param name="After">
/// Inclusive lower-bound Unix-epoch milliseconds. Default null means
/// "no lower bound". Useful when summarising a known recent window
/// (e.g. <c>After = nowMs - 600_000</c> for the last 10 minutes). When set,
/// paging may also stop short because there are no entries between After and
/// the oldest matched line.
/// </param>
/// <param name="MaxLines">
/// Hard cap on entries returned in this page. Default 500. Clamped to
/// <see cref="MaxMaxLines"/> (5,000) — bigger requests get truncated to the
/// ceiling and the response sets <c>Truncated=true</c>.
/// </param>
/// <param name="MinLevel">
/// Optional minimum severity. When set, only entries at this level OR HIGHER
/// (Error &gt; Warn &gt; Info &gt; Debug &gt; Trace) are returned.
/// </param>
/// <param name="Contains">
/// Optional substring filter, case-insensitive ASCII compared against the
/// entry's Message field. Empty string is treated as null.
/// </param>
[MessageType("ReadLocalLog", Direction.ServerToAgent)]
public sealed record ReadLocalLog(
    string? File = null,
    long? Before = null,
    long? After = null,
    int MaxLines = ReadLocalLog.DefaultMaxLines,
    LogLevel? MinLevel = null,
    string? Contains = null) : IMessage
{
    /// <summary>
    /// Used as the default for MaxLines, so a request that omits MaxLines asks for a 500-entry
    /// page, a tenth of the MaxMaxLines ceiling.
    /// </summary>
    public const int DefaultMaxLines = 500;
    /// <summary>
    /// Ceiling that MaxLines is clamped to: a request for 20,000 lines returns at most 5,000 and
    /// sets Truncated=true, so callers keep paging through Before rather than raising MaxLines.
    /// </summary>
    public const int MaxMaxLines = 5000;
}
