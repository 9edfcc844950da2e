namespace VelleTia.Contracts.Messages.Common;

/// <summary>
/// Sent by an agent to its server when its staged update could not be applied or did not come up as
/// the new version; the server forwards it verbatim to the central, which records it as the agent's
/// last update error instead of leaving a silent pending <see cref="AgentUpdate"/>. Transport-local,
/// like the update request itself.
/// </summary>
public sealed record AgentUpdateFailure(string Version, string Reason);
