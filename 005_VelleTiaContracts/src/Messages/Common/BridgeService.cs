namespace VelleTia.Contracts.Messages.Common;

/// <summary>
/// The central's view of an agent's manually defined target service (ADR 0001): carried in that
/// agent's <c>Accepted</c> reply and refreshed over the heartbeat so the local management UI can
/// show "live services synchronised with the central system", plus (with the target's assignment)
/// what every server is allowed to do with it.
/// </summary>
public sealed record BridgeService(Guid ServiceKey, string Name, string Host, int Port, bool Enabled);
