using VelleTia.Contracts.Messages.ServerToAgent;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Turns a <see cref="Welcome"/> into a decision about whether this agent may execute steps.
/// </summary>
/// <remarks>
/// An agent below the server's minimum stays connected but does not execute until an update is applied.
/// </remarks>
public sealed class UpdatePolicy
{
    private readonly ILogger<UpdatePolicy> _logger;

    public UpdatePolicy(ILogger<UpdatePolicy> logger)
    {
        _logger = logger;
    }

    public UpdateDirective Decide(string agentVersion, Welcome welcome)
    {
        // If either version fails to parse, execution stays enabled, so a malformed minimum from
        // the server cannot stop every agent.
        if (!NuGetVersion.TryParse(agentVersion, out var current) ||
            !NuGetVersion.TryParse(welcome.MinAgentVersion, out var minimum))
        {
            // A version that cannot be parsed must not be able to disable execution.
            _logger.LogError(
                "Cannot compare agent version '{AgentVersion}' with minimum '{MinimumVersion}'; keeping execution enabled.",
                agentVersion, welcome.MinAgentVersion);
            return new UpdateDirective(Update: welcome.Update, ExecutionAllowed: true);
        }

        // NuGet ordering treats prerelease as lower, so 2.0.0-beta is below a 2.0.0 minimum and
        // execution is blocked.
        if (current >= minimum)
        {
            return new UpdateDirective(Update: welcome.Update, ExecutionAllowed: true);
        }

        // With no update offered, the agent stays blocked with nothing to install, hence an error
        // rather than a warning.
        if (welcome.Update is null)
        {
            _logger.LogError(
                "Agent {AgentVersion} is below the server minimum {MinimumVersion} and no update was offered; this agent will not execute steps.",
                agentVersion, welcome.MinAgentVersion);
        }
        else
        {
            _logger.LogWarning(
                "Agent {AgentVersion} is below the server minimum {MinimumVersion}; entering update-only mode until {TargetVersion} is applied.",
                agentVersion, welcome.MinAgentVersion, welcome.Update.Version);
        }

        // The offered update is returned even when blocked, so the caller can both report the
        // block and start the download.
        return new UpdateDirective(Update: welcome.Update, ExecutionAllowed: false);
    }
}
