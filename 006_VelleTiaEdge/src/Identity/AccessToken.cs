namespace VelleTia.Edge.Identity;

/// <summary>
/// Access token issued by the orchestrator, carried by requests as <c>Authorization: Bearer</c>.
/// <see cref="ToString"/> leaves the token itself out.
/// </summary>
/// <param name="Jwt">Access token (JWT, compact serialization).</param>
/// <param name="ExpiresAt">Access token expiration.</param>
public sealed record AccessToken(string Jwt, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The JWT is left out on purpose; the record's generated ToString would print it.
    /// </summary>
    public override string ToString() => $"AccessToken {{ ExpiresAt = {ExpiresAt:O} }}";
}

/// <summary>
/// Thrown when the orchestrator definitively rejected the agent's credential.
///
/// No honest way forward is left from inside the process: renewing would present the same
/// credential again and be rejected again. The credential is discarded and the agent parks in
/// its idle <c>reinstall_required</c> state: only a new enrollment code restores it. Most often
/// the consequence of a removal in velletia-web.
/// </summary>
public sealed class DeviceCredentialRejectedException : ReinstallRequiredException
{
    /// <summary>
    /// The message names only the agent id, so it can be logged as is.
    /// </summary>
    public DeviceCredentialRejectedException(string agentId) : base(string.Concat(
        $"The orchestrator refused the device credential of agent {agentId} (invalid_device_credential). ",
        "The agent was most likely removed in velletia-web, which revokes it. Reinstall it with a new enrollment code."))
    {
    }
}
