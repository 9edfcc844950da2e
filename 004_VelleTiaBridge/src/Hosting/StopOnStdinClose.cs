using Microsoft.Extensions.Hosting;
using VelleTia.Bridge.Updating;

namespace VelleTia.Bridge.Hosting;

/// <summary>
/// Under the launcher, standard input closing is the stop signal: the launcher sets
/// <c>VELLETIA_STOP_ON_STDIN=1</c> and closes the pipe to stop the Bridge on every platform alike.
/// </summary>
public sealed class StopOnStdinClose(IHostApplicationLifetime lifetime, ILogger<StopOnStdinClose> logger) : BackgroundService
{
    /// <summary>Whether the launcher asked for it (<c>VELLETIA_STOP_ON_STDIN=1</c>).</summary>
    public static bool Requested => LauncherEnvironment.Current.StopOnStdin;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!Requested)
            return;

        // A read of standard input cannot be cancelled, so it runs on its own and shutdown only
        // stops waiting for it.
        await Task.Run(ReadToEnd, CancellationToken.None).WaitAsync(stoppingToken).ConfigureAwait(false);
        logger.LogInformation("Standard input was closed; stopping.");
        lifetime.StopApplication();
    }

    private static void ReadToEnd()
    {
        using var input = Console.OpenStandardInput();
        var buffer = new byte[256];
        while (input.Read(buffer, 0, buffer.Length) > 0)
        {
        }
    }
}
