using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;
namespace VelleTia.Contracts.Messages.AgentToServer;
/// <summary>
/// Agent reports the progress of self-update for a specific version.
/// </summary>
/// <param name="Version">Target version being updated.</param>
/// <param name="Stage">Latest stage reached.</param>
/// <param name="Message">Optional error or status text.</param>
/// <param name="RunningSteps">Number of update steps still running (e.g. children of the executor).</param>
[MessageType("UpdateProgress", Direction.AgentToServer)]
public sealed record UpdateProgress(
    string Version,
    AgentUpdateStage Stage,
    string? Message = null,
    int? RunningSteps = null)
    : IMessage;
