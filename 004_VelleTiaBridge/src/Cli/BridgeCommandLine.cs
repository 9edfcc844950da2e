using System.CommandLine;
using VelleTia.Bridge.Hosting;

namespace VelleTia.Bridge.Cli;

/// <summary>
/// The command line operators use: <c>enroll</c>, <c>services</c>, <c>status</c>, <c>update</c> and
/// <c>tray</c>, with the options that say where this Bridge keeps its files. Without a command it runs
/// the service with those locations.
/// </summary>
internal sealed class BridgeCommandLine(TextWriter output, TextWriter error)
{
    private readonly Option<string> _config = new("--config")
    {
        Description = $"The configuration file (default: the platform's {BridgePaths.ConfigurationFileName}, or ${BridgePaths.ConfigurationFileVariable}).",
        Recursive = true,
    };

    private readonly Option<string> _data = new("--data")
    {
        Description = $"The data directory with the credential, state and logs (default: the platform's, or ${BridgePaths.DataRootVariable}).",
        Recursive = true,
    };

    private readonly Option<string> _control = new("--control")
    {
        Description = "The service's control endpoint: a socket path on Linux, a pipe name on Windows.",
        Recursive = true,
    };

    /// <summary>Runs one command line with the console's writers.</summary>
    public static Task<int> RunAsync(string[] args) =>
        new BridgeCommandLine(Console.Out, Console.Error).Build().Parse(args).InvokeAsync();

    /// <summary>Build the command tree.</summary>
    public RootCommand Build()
    {
        var root = new RootCommand("PelvoTor Bridge: lets a PelvoTor server reach the services listed in bridge.json. Without a command it runs the service.");
        root.Options.Add(_config);
        root.Options.Add(_data);
        root.Options.Add(_control);
        root.Subcommands.Add(new EnrollCommand(this).Build());
        root.Subcommands.Add(new ServicesCommand(this).Build());
        root.Subcommands.Add(new StatusCommand(this).Build());
        root.Subcommands.Add(new UpdateCommand(this).Build());

        var tray = new Command("tray", "Start the tray, the Bridge's window beside the clock (Windows).");
        tray.SetAction(parse => TrayLauncher.Launch(Context(parse)));
        root.Subcommands.Add(tray);

        root.SetAction((parse, token) => new BridgeHost(Context(parse).Paths).RunAsync(token));
        return root;
    }

    /// <summary>What a command works with, from the global options of this command line.</summary>
    public CliContext Context(ParseResult parse) => new(
        BridgePaths.Resolve(parse.GetValue(_config), parse.GetValue(_data), parse.GetValue(_control)),
        output,
        error);
}
