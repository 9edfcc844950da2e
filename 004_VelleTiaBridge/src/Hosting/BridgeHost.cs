using System.Globalization;
using VelleTia.Edge.Diagnostics;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

namespace VelleTia.Bridge.Hosting;

public sealed class BridgeHost
{
    private readonly BridgePaths _paths;

    public static string WindowsServiceName => BridgePaths.Product.WindowsServiceName;

    public static string WindowsServiceDisplayName => BridgePaths.Product.DisplayName;

    // Interactive means the process runs neither as a Windows service, nor as a
    // systemd unit, nor under the launcher's --stop-on-stdin-close; only then is
    // the console logger added.
    public static bool IsInteractive
    {
        get
        {
            return !WindowsServiceHelpers.IsWindowsService()
                && !SystemdHelpers.IsSystemdService()
                && !StopOnStdinClose.Requested;
        }
    }

    public BridgeHost( BridgePaths paths )
    {
        _paths = paths;
    }

    public async Task<int> RunAsync( CancellationToken cancellationToken )
    {
        _paths.EnsureDataDirectories();

        // Under the launcher, stdin closing is the stop signal, so an inherited
        // notification socket must not make the process act as a systemd service.
        if ( StopOnStdinClose.Requested )
        {
            // Setting the variable to null removes it for this process. The systemd check in
            // IsInteractive and AddSystemd then no longer see the inherited socket.
            Environment.SetEnvironmentVariable( "NOTIFY_SOCKET", null );
        }

        // Logging starts first so a host build failure is also captured.
        string logName = BridgePaths.Product.LogName;
        var localLog = new LocalLogFile( _paths.Logs, logName, new LocalLogOptions() );
        var selfLog = new LocalLogSelfLog( _paths.Logs, logName );
        // The self log is enabled before the logger is built, so failures while configuring or
        // writing the log file have somewhere to go.
        selfLog.Enable();

        // IsInteractive is read once, so the file sink and the console sink are configured from
        // the same answer.
        bool interactive = IsInteractive;
        LoggerConfiguration configuration = localLog.ApplyTo( new LoggerConfiguration(), interactive );

        if ( interactive )
        {
            configuration = configuration.WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture );
        }

        Log.Logger = configuration.CreateLogger();

        Serilog.ILogger hostLog = Log.ForContext( "SourceContext", "VelleTia.Bridge" );

        try
        {
            hostLog.Information(
                "PelvoTor Bridge {Version} starting; configuration {Configuration}, data {Data}.",
                AgentBuild.Version,
                _paths.ConfigurationFile,
                _paths.DataRoot );

            // With DisableDefaults, the builder adds none of its default configuration sources or
            // logging providers. Serilog, added below, is the only logger.
            var builder = Host.CreateApplicationBuilder( new HostApplicationBuilderSettings
            {
                DisableDefaults = true,
                ContentRootPath = AppContext.BaseDirectory
            } );

            // Both take effect only when the process runs under them: a Windows service
            // under the service control manager, or a systemd unit under systemd.
            builder.Services.AddWindowsService( options =>
            {
                options.ServiceName = WindowsServiceName;
            } );

            builder.Services.AddSystemd();

            builder.Services.AddSerilog( Log.Logger );
            BridgeServices.AddBridge( builder.Services, _paths );

            IHost host = builder.Build();
            // Cancelling the token stops the host and ends this await. A normal stop returns exit
            // code 0.
            await host.RunAsync( cancellationToken ).ConfigureAwait( false );
            return 0;
        }
        catch ( Exception exception )
        {
            hostLog.Fatal( exception, "PelvoTor Bridge terminated unexpectedly." );
            // Any exception from building or running the host is logged as fatal and turned into
            // exit code 1 instead of propagating.
            return 1;
        }
        finally
        {
            // The flush runs on every path, so the fatal entry reaches the log file before the
            // process exits.
            await Log.CloseAndFlushAsync().ConfigureAwait( false );
        }
    }
}
