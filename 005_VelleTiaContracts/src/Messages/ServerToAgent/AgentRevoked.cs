using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Data-plane wrapping of the operator-driven revocation. <c>WS /agent/data</c> has no
/// HTTP front door to carry a 401, so the server stamps the agent PK to <c>agent_revoked</c>,
/// closes the WS pair, and pushes this message down the (about-to-be-closed) data
/// connection. The agent halts on receipt rather than reconnecting.
///
/// <para>
/// <paramref name="TokensValidUntil"/> is informational — the wall-clock instant when the
/// agent's existing <c>access</c> JWT stops grace-periodic acceptance on the control plane
/// (notably the retry path's <c>ValidateAccessTokenAsync(allowExpired: true)</c>), so the
/// agent can refuse retry re-issue once that window has passed instead of waiting for the
/// next 401 round-trip. After <c>TokensValidUntil</c>, refresh attempts will 401 typed
/// <see cref="Common.BusinessErrorType.AgentRevoked"/> from the control plane; the agent
/// stops at that point.
/// </para>
/// </summary>
/// <remarks>
/// Replaces <c>installer/contracts.md</c> §2.15. The contracts.md description framed the
/// window as <c>revoked_at + 15min</c>, but the server's <c>TokenService.ValidateAccessToken
/// Async</c> grace runs on <c>access-token expiry</c>, not <c>revoked_at</c> — which is
/// strictly later. <c>TokensValidUntil</c> carries the actual window so the agent doesn't
/// have to re-derive it.
/// </remarks>
[MessageType("AgentRevoked", Direction.ServerToAgent)]
public sealed record AgentRevoked(
    Guid AgentId,
    DateTimeOffset RevokedAt,
    DateTimeOffset TokensValidUntil) : IMessage;
