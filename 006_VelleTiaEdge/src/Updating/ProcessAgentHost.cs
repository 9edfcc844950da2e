/*
 * Starts an agent executable as a child process, run from its own folder with extra environment
 * variables, and wraps it in a handle. The handle asks for a stop by closing the child's standard
 * input and can kill the whole process tree as the harder step.
 */
namespace VelleTia.Edge.Updating;

/// <summary>The real <see cref="IAgentProcessHost"/>, over <see cref="System.Diagnostics.Process"/>.</summary>
public sealed class ProcessAgentHost : IAgentProcessHost
{
    public IAgentProcessHandle Start(string executable, IReadOnlyDictionary<string, string> environment)
    {
        // Standard input is redirected so that RequestStop has a pipe to close.
        System.Diagnostics.ProcessStartInfo start = new()
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            RedirectStandardInput = true,
        };
        // Each entry overrides an inherited variable of the same name.
        foreach (var (name, value) in environment)
            start.Environment[name] = value;

        var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException($"Could not start {executable}.");
        return new ProcessHandle(process);
    }

    private sealed class ProcessHandle(System.Diagnostics.Process process) : IAgentProcessHandle
    {
        public int Id => process.Id;
        public bool HasExited => process.HasExited;

        public async Task<int> WaitForExitAsync()
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }

        public void RequestStop()
        {
            // Errors are ignored because the pipe may already be gone once the child exits.
            try { process.StandardInput.Close(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        }

        public void Kill()
        {
            try
            {
                // The child can still exit between this check and Kill; the
                // InvalidOperationException that follows is caught.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException) { }
        }

        public void Dispose() => process.Dispose();
    }
}
