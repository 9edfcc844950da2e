using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelleTia.Edge.Identity;

/// <summary>
/// <see cref="IAgentTokenProvider"/> implementation.
///
/// Order per authentication: reuse the access token while it is valid → reuse the stored
/// credential → otherwise enroll once with the installed one-time code. A credential rejection
/// revokes the agent; a refused code keeps an existing credential.
///
/// Serialized on a gate: a stale credential is presented to the control plane only once no matter
/// how many components ask at once, and the one-time code it may spend must not race.
/// </summary>
public sealed class AgentTokenProvider : IAgentTokenProvider
{
    private readonly IDeviceCredentialStore _store;
    private readonly OrchestratorIdentityClient _orchestrator;
    private readonly AgentRevocation _revocation;
    private readonly IdentityOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<AgentTokenProvider> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AccessToken? _token;
    private string? _refusedCode;

    public AgentTokenProvider(
        IDeviceCredentialStore store,
        OrchestratorIdentityClient orchestrator,
        AgentRevocation revocation,
        IOptions<IdentityOptions> options,
        TimeProvider time,
        ILogger<AgentTokenProvider> logger)
    {
        _store = store;
        _orchestrator = orchestrator;
        _revocation = revocation;
        _options = options.Value;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AccessToken> GetAsync(CancellationToken cancellationToken)
    {
        _revocation.ThrowIfRevoked();

        // This fast path takes no lock; a stale read costs at most one wait on the gate, where the
        // token is checked again. The field is read once, so a token nulled under the gate meanwhile
        // is not what returns.
        var token = _token;
        if (IsUsable(token))
            return token!;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _revocation.ThrowIfRevoked();

            // Another waiter may have renewed it while this one was queued.
            if (IsUsable(_token))
                return _token!;

            var credential = await EnsureCredentialAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // The clock is read just before the request, so the expiry is computed from the
                // time of asking.
                _token = await _orchestrator.RequestTokenAsync(credential, _time.GetUtcNow(), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DeviceCredentialRejectedException refusal)
            {
                // Presenting the same refused credential again would fail identically forever;
                // the agent stops instead.
                _token = null;
                // The credential is forgotten, so a later start cannot present it again and must
                // enroll with a code.
                _revocation.Revoke(refusal.Message, forgetCredential: true);
                throw;
            }

            _logger.LogInformation("Obtained an agent token valid until {ExpiresAt:O}.", _token.ExpiresAt);
            return _token;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Produces a credential: the stored one, or a fresh enrollment when it is gone.
    ///
    /// An installed enrollment code that the stored credential did not come from takes precedence
    /// over it: it can only exist because the operator reinstalled the agent, and honouring it is
    /// what rebuilds a revoked device.
    /// </summary>
    private async Task<DeviceCredential> EnsureCredentialAsync(CancellationToken cancellationToken)
    {
        var stored = _store.Read();
        var code = _options.EnrollmentCode?.Trim();

        // One attempt per code per process: a refused code is refused again tomorrow as well
        // (invalid, expired, already used).
        var newCode = stored != null && !string.IsNullOrEmpty(code) && !stored.CameFrom(code) && code != _refusedCode;

        if (stored != null && !newCode)
            return stored;

        // Reaching this point with no code means there is also no stored credential: with a
        // credential and no code, newCode is false and the method has already returned.
        if (string.IsNullOrEmpty(code))
        {
            // Reachable only when the agent has neither a credential nor a code to obtain one with.
            var reason = "This agent has no device credential and no enrollment code. " +
                "The installer writes Identity:EnrollmentCode into agent.ini; generate a code in velletia-web and reinstall with it.";
            _revocation.Revoke(reason, forgetCredential: false);
            throw new ReinstallRequiredException(reason);
        }

        _logger.LogInformation(stored != null
            ? "A new enrollment code was installed; enrolling again with the orchestrator."
            : "No device credential found; enrolling with the orchestrator.");

        try
        {
            var enrolled = await _orchestrator.EnrollAsync(code, cancellationToken).ConfigureAwait(false);
            _store.Write(enrolled);
            // The old token belonged to the previous identity, so it is dropped once the new
            // credential is stored.
            _token = null;
            return enrolled;
        }
        catch (EnrollmentRejectedException refusal) when (stored != null)
        {
            // A mistyped or spent code must not strand an agent that already has an identity: the
            // refusal is remembered for this process, the existing credential keeps working, and
            // the code gets another chance at the next start.
            _refusedCode = code;
            _logger.LogWarning("{Reason} Keeping the current identity, agent {AgentId}.", refusal.Message, stored.DeviceId);
            return stored;
        }
        catch (EnrollmentRejectedException refusal)
        {
            _revocation.Revoke(refusal.Message, forgetCredential: false);
            throw;
        }
    }

    /// <summary>
    /// With the default 60s margin, a token expiring at 12:00:00 stops being reused from 11:59:00,
    /// so renewal happens before the server would refuse it.
    /// </summary>
    private bool IsUsable(AccessToken? token) =>
        token is not null && token.ExpiresAt - _options.RenewBeforeExpiry > _time.GetUtcNow();
}
