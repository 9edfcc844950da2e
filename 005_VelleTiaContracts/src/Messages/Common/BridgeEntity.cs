namespace VelleTia.Contracts.Messages.Common;

/// <summary>
/// The central's view of an entity linked to an agent, carried in that agent's
/// <c>Accepted</c> reply and refreshed over the heartbeat so the agent UI can show "live entities
/// synchronised with the central system" and its state. Display only - authorization stays a central
/// configuration/policy matter.
/// </summary>
public sealed record BridgeEntity(long EntityId, string Name, string Slug);
