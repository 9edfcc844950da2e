namespace VelleTia.Contracts.Identity;

/// <summary>Server response body for a successful <c>POST /api/v1/tokens</c>. Built by
/// <c>AgentTokenIssuer</c>; the agent deserializes it via <c>AgentSideProtocol.IdentityContext</c>
/// and attaches <c>AccessToken</c> as the <c>Authorization: Bearer …</c> header on every
/// /api/v1/transport call.</summary>
public sealed record AgentTokenResponse(string AccessToken, string TokenType, int ExpiresIn);

/// <summary>Server response body for a failed token exchange, so the agent can log the reason.</summary>
public sealed record AgentIdentityError(string Error);
