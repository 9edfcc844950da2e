using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Messages.ServerToAgent;

namespace VelleTia.Edge.Updating;

/// <summary>
/// The outcome of comparing this agent with what the server expects of it.
/// </summary>
/// <remarks>
/// An agent below the server's minimum stays connected but stops executing steps. <see cref="Update"/> is
/// carried on the same record so the caller has exactly one place to look to both explain itself and ask
/// for a download.
/// </remarks>
public sealed record UpdateDirective(
    AgentUpdate? Update,
    bool ExecutionAllowed);
