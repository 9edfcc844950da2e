using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Cli;

/// <summary>What one command works with: the paths, the configuration file, the writers and the service.</summary>
internal sealed class CliContext
{
    public CliContext(BridgePaths paths, TextWriter output, TextWriter error)
    {
        Paths = paths;
        Output = output;
        Error = error;
        Configuration = new BridgeConfigurationStore(paths.ConfigurationFile!);
        Ipc = new BridgeIpcClient(paths.IpcEndpoint);
    }

    public BridgePaths Paths { get; }

    public BridgeConfigurationStore Configuration { get; }

    public TextWriter Output { get; }

    public TextWriter Error { get; }

    /// <summary>The running service, over its control endpoint.</summary>
    public IBridgeIpcClient Ipc { get; }

    /// <summary>Report <paramref name="message"/> and give the failing exit code.</summary>
    public int Fail(string message)
    {
        Error.WriteLine(message);
        return 1;
    }

    /// <summary>Runs a command, turning the failures an operator can fix into a message and exit code 1.</summary>
    public Task<int> Guard(Func<int> command)
    {
        try
        {
            return Task.FromResult(command());
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return Task.FromResult(Fail(ex.Message));
        }
    }

    /// <inheritdoc cref="Guard"/>
    public async Task<int> GuardAsync(Func<Task<int>> command)
    {
        try
        {
            return await command().ConfigureAwait(false);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// The running service's status, or <c>null</c> and why it could not be had (the service is not
    /// running, or did not answer properly).
    /// </summary>
    public async Task<(BridgeStatusInfo? Status, string? Error)> TryServiceStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (await Ipc.GetStatusAsync(cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is BridgeServiceUnavailableException or BridgeIpcException or IpcProtocolException or UntrustedBridgeEndpointException)
        {
            return (null, ex.Message);
        }
    }

    private static bool IsExpected(Exception ex) =>
        ex is BridgeConfigurationException or IOException or UnauthorizedAccessException;
}
