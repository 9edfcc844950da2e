using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Identity;

/// <summary>
/// Agent identity derived from the <see cref="DeviceCredential"/> enrollment.
///
/// The credential is the SINGLE source of truth: reading it guarantees the agent always announces
/// the id the orchestrator assigned — the one the token authenticates with.
/// </summary>
public sealed class DeviceCredentialIdentity : IAgentIdentity
{
    private readonly IDeviceCredentialStore _store;

    public DeviceCredentialIdentity(IDeviceCredentialStore store) => _store = store;

    /// <inheritdoc />
    public Guid AgentId
    {
        get
        {
            // The store is read on every access, so a credential rewritten by a re-enrollment is
            // picked up without a restart.
            var credential = _store.Read()
                ?? throw new InvalidOperationException(
                    "This agent has no device credential yet, so it has no identity to announce. " +
                    "It must enroll with the orchestrator first.");

            // device_id is the orchestrator-issued agent id: a uuid. A credential that is not a
            // uuid cannot announce one — failing beats announcing the wrong thing.
            if (!Guid.TryParse(credential.DeviceId, out var agentId))
                throw new InvalidOperationException(
                    $"The stored device_id '{credential.DeviceId}' is not a uuid. The agent contract declares " +
                    "agent_id as a uuid and core.agent.agent_id is a uuid column.");

            return agentId;
        }
    }
}
