using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>
/// How one server may use one agent-registered target (ADR 0001): the central projects every intent
/// that <i>approves or revokes</i> a (server, target) pair on that agent
/// into this form and delivers it in that agent's <c>Accepted</c> reply, refreshed over the heartbeat
/// so the agent's local management UI can display it beside the target's name, host and port. Shaping
/// limits are deliberately absent - the server holds and enforces those itself.
/// </summary>
/// <param name="Approval">
/// <see cref="TunnelApproval.Pending"/>, <see cref="TunnelApproval.Approved"/> or
/// <see cref="TunnelApproval.Revoked"/>. Pending entries are actionable - ADR 0002 lets the agent's
/// operator answer them locally.
/// </param>
/// <param name="ServerEnabled">
/// False disables the server's whole entity/service intent: it must not bind, opens no tunnel session
/// and accepts no tunnel traffic for it (and an in-flight session closes). Tunnel creation stays a
/// server decision - this only withdraws the intent or the permission.
/// </param>
/// <param name="PublicPort">
/// The operator-confirmed stable public port, for a fixed (plain) approval - ADR 0002
/// Customization. Null when not customized; the server then allocates from its own
/// policy range. Meaningful only with an Approved fixed approval.
/// </param>
/// <param name="PublicAddress">
/// The public address (host or IP) to bind that port on, for a fixed approval. Null when not
/// customized; the server then binds its configured default address. Together these are the
/// public endpoint a fixed approval exposes at that address:port - the agent records it as
/// the pinned endpoint and lists it.
/// </param>
public sealed record BridgeServiceAssignment(
    Guid ServiceKey,
    long TunnelTargetId,
    TunnelApproval Approval,
    bool ServerEnabled,
    int? PublicPort = null,
    string? PublicAddress = null,
    string? ApprovalReason = null);
