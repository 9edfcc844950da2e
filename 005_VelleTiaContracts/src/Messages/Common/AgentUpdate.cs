namespace VelleTia.Contracts.Messages.Common;

/// <summary>
/// Where to obtain a signed single-file agent build. Carried inside both the
/// server's <c>Accepted</c> reply (velocity opt-in response) and the central's
/// <c>UpdateAvailable</c> push (operator-initiated). Wherever it arrives, the
/// agent runs it through the same staging/signature/verification path.
/// </summary>
public sealed record AgentUpdate(
    string Version,
    string Url,
    // Hex SHA-256 of the artifact bytes; an empty string means "publisher did not sign" (phase 9
    // signing is what populates it).
    string Sha256,
    string? Signature = null);
