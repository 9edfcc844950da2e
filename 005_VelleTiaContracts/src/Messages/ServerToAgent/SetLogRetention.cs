using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server tells the agent how deep to keep its rolling log files on disk.
/// Sent after the agent first registers, on config push when the
/// machine-group default changes, and on any agent reconnect (the server
/// resends from its current effective value, so a per-machine override
/// survives restarts).
///
/// <para>
/// Effective depth resolution (server side, before send) is
/// <c>machine.LogRetentionDaysOverride ?? profile.LogRetentionDaysDefault</c>.
/// The wire value is therefore always a fully-resolved integer — the agent
/// does NOT need to know about profiles or overrides.
/// </para>
/// </summary>
/// <param name="RetentionDays">
/// Depth in days. <c>null</c> means "the agent should fall back to its own
/// default depth". Used by the agent on first install before the server has
/// issued a value. Clamped agent-side to <c>[1..MaxDays]</c> with a warning
/// if the wire value is out of range.
/// </param>
[MessageType("SetLogRetention", Direction.ServerToAgent)]
public sealed record SetLogRetention(
    int? RetentionDays = null) : IMessage
{
    /// <summary>Default depth when the server is silent (legacy / unconfigured).</summary>
    public const int DefaultDays = 30;

    /// <summary>Sanity cap — agent should refuse anything past this with a
    /// warning log. 10 years; intended to be unreachable in practice but
    /// guards against a typo registering an obscene depth that would burn
    /// disk.</summary>
    public const int MaxDays = 3650;
}
