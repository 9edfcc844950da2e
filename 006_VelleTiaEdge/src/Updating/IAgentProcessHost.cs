namespace VelleTia.Edge.Updating;

/// <summary>Launches an agent version for the updater to supervise.</summary>
public interface IAgentProcessHost
{
    /// <summary>Starts <paramref name="executable"/> with the given <paramref name="environment"/>.</summary>
    IAgentProcessHandle Start(string executable, IReadOnlyDictionary<string, string> environment);
}
