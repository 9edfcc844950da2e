using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Identity;

/// <summary>
/// Set when the orchestrator definitively rejected the agent's credential — most often because it
/// was removed in velletia-web, which revokes it — or when no enrollment code was available to
/// rebuild it.
///
/// Every component shares this flag: asking the control plane again would only be refused again.
/// What leaves the machine instead is one actionable log and the idle <c>reinstall_required</c> state.
/// </summary>
public sealed class AgentRevocation
{
    private readonly IDeviceCredentialStore _store;
    private readonly ILogger<AgentRevocation> _logger;
    private string? _reason;

    public AgentRevocation(IDeviceCredentialStore store, ILogger<AgentRevocation> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>Whether the orchestrator has definitively rejected this agent's credential.</summary>
    public bool IsRevoked => Volatile.Read(ref _reason) is not null;

    /// <summary>Why the agent stopped, or <c>null</c> as long as it is still allowed to work.</summary>
    public string? Reason => Volatile.Read(ref _reason);

    /// <summary>
    /// Records the rejection. The first call decides the message; later ones are ignored
    /// (a race may call from two places).
    /// </summary>
    /// <param name="forgetCredential">
    /// <c>false</c> keeps the credential for a later enrollment code; the flag then stops the
    /// retries only.
    /// </param>
    public void Revoke(string reason, bool forgetCredential)
    {
        // CompareExchange lets only the first caller through. The clear and the critical log
        // therefore run at most once per process, even when two threads revoke together.
        if (Interlocked.CompareExchange(ref _reason, reason, null) is not null)
            return;

        // When the credential is kept, the flag alone stops the retries, and a later enrollment
        // code can still find the credential in place.
        if (forgetCredential)
            _store.Clear();

        _logger.LogCritical(
            "Agent credential revoked: {Reason} This agent stopped connecting and waits to be reinstalled " +
            "with a new enrollment code.", reason);
    }

    /// <summary>
    /// Stops the caller when the agent has been revoked, with the reason to show for it.
    /// </summary>
    public void ThrowIfRevoked()
    {
        // The reason is read once into a local, so the message cannot change between the check and
        // the throw.
        if (Reason is { } reason)
            throw new ReinstallRequiredException(reason);
    }
}
