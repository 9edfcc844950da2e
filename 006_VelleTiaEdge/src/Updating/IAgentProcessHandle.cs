namespace VelleTia.Edge.Updating;

/// <summary>A launched agent process under the updater's supervision.</summary>
public interface IAgentProcessHandle : IDisposable
{
    int Id { get; }

    /// <summary>
    /// Lets the supervisor check for exit without awaiting.
    /// </summary>
    bool HasExited { get; }

    /// <summary>Completes with the exit code once the process has exited.</summary>
    Task<int> WaitForExitAsync();

    /// <summary>Asks the process to wind down.</summary>
    void RequestStop();

    /// <summary>Forcibly ends the process.</summary>
    void Kill();
}
