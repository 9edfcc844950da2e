using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VelleTia.Bridge.Launcher;
using VelleTia.Edge.Diagnostics;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Updating;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Extensions.Logging;

// Program.cs -----------------------------------------------------------
// A forwarder, nothing more: all the work is done by
// `BridgeLauncher.RunAsync`.
// ----------------------------------------------------------------------
internal class Program
{
    /// <summary>
    /// A synchronous entry point over the async path, so the exit code from RunAsync or the
    /// forwarder becomes the process exit code.
    /// </summary>
    static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();
    static async Task<int> MainAsync(string[] args) => await BridgeLauncher.RunAsync(args);
}

// BridgeLauncher.cs ----------------------------------------------------
// The launcher's host build: `RunAsync` and `AddBridgeLauncher` next to it.
// -------------------------------------------
namespace VelleTia.Bridge.Launcher 
{
/// <summary>
/// Builds and runs the launcher's host, or forwards a command line to the installed agent.
/// </summary>
public static class BridgeLauncher
{
	/// <summary>Environment variable that overrides the launcher's data root.</summary>
	public const string DataRootVariable = "PELVOTOR_BRIDGE_DATA";

	/// <summary>Configuration section holding the supervisor's options.</summary>
	public const string LauncherSection = "Launcher";
	
	/// <summary>
	/// The product this launcher supervises.
	/// </summary>
	public static EdgeProduct Product { get; } = EdgeProduct.Bridge;
	
	/// <summary>
	/// Forwards a command line to the agent, or runs the supervising host until it stops.
	/// </summary>
	public static async Task<int> RunAsync(string[] args)
	{
		AgentInstallLayout layout = AgentInstallLayout.ForCurrentProcess(Product);
		
		// Any argument list other than none or a lone "--console" is forwarded here, before
		// logging, retention or the host are set up. A CLI invocation therefore writes no launcher
		// log and prunes nothing, and this process exits with the agent's exit code.
		if (CommandForwarder.IsCommand(args))
		{
			return new CommandForwarder(layout).Run(args);
		}
		
		// Only two cases reach this point: no arguments, or exactly one "--console" in any letter
		// case. "--console" alongside other arguments was already forwarded.
		bool console = args.Contains("--console", StringComparer.OrdinalIgnoreCase);

		// Logging has to be available before the host is built, so that a
		// failure while assembling the host has somewhere to go.
		AgentPaths paths = AgentPaths.ForCurrentPlatform(Product, Environment.GetEnvironmentVariable(DataRootVariable));
		// The log directory must exist before the file logger and the self-log write into it.
		Directory.CreateDirectory(paths.Logs);
		IConfiguration settings = ReadInstallerConfiguration(paths.InstallerConfigurationFile);
		LocalLogFile log = new(paths.Logs, "launcher", new LocalLogOptions());
		new LocalLogSelfLog(paths.Logs, "launcher").Enable();
		LoggerConfiguration serilog = log.ApplyTo(new LoggerConfiguration(), console);
		if (console)
		{
			serilog = serilog.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", formatProvider: CultureInfo.InvariantCulture);
		}

		Log.Logger = serilog.CreateLogger();
		Serilog.ILogger hostLog = Log.ForContext("SourceContext", "VelleTia.Bridge.Launcher");
		try
		{
			using SerilogLoggerFactory loggers = new(Log.Logger);
			Microsoft.Extensions.Logging.ILogger launcherLog = loggers.CreateLogger("VelleTia.Bridge.Launcher");
			// Retention runs once per launcher start, before the host exists, using the retention
			// days from the default log options.
			new LocalLogRetention(Product, paths.Logs, paths.DataRoot, log.Options.RetentionDays, TimeProvider.System, launcherLog).Prune();

			// With defaults disabled, no appsettings, environment or command-line sources are
			// added and no default logging providers are registered. The only settings are those
			// read from the installer INI file.
			HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
			{
				DisableDefaults = true,
				ContentRootPath = AppContext.BaseDirectory
			});

			// Both service integrations are registered. Each takes effect only when the process is
			// actually run by its own service manager, so console runs are unaffected.
			builder.Services.AddWindowsService(options => options.ServiceName = Product.WindowsServiceName);
			builder.Services.AddSystemd();
			builder.Services.AddSerilog(Log.Logger);
			LaunchSupervisorOptions options = settings.GetSection(LauncherSection).Get<LaunchSupervisorOptions>() ?? new LaunchSupervisorOptions();
			// The host waits out the supervisor's grace period and the kill that may follow it.
			builder.Services.Configure<HostOptions>(host => host.ShutdownTimeout = options.StopGracePeriod + TimeSpan.FromSeconds(10));
			AddBridgeLauncher(
				builder.Services,
				layout,
				options,
				AuthenticodePolicy.FromSettings(
					settings.GetValue<bool>("Update:AllowUnsigned"),
					settings["Update:AuthenticodeSigner"],
					message => launcherLog.LogWarning("{Message}", message)));

			hostLog.Information(
				"{Product} launcher starting. Install root: {InstallRoot}. Data root: {DataRoot}.",
				Product.DisplayName,
				layout.InstallRoot,
				paths.DataRoot);

			// A normal host stop, including a service stop request, ends here with exit code 0.
			// Only an exception escaping the build or run yields 1.
			await builder.Build().RunAsync().ConfigureAwait(false);
			return 0;
		}
		catch (Exception exception)
		{
			hostLog.Fatal(exception, "{Product} launcher terminated unexpectedly.", Product.DisplayName);
			return 1;
		}
		finally
		{
			// Flushing in finally ensures the fatal message above reaches the log file before the
			// process exits.
			await Log.CloseAndFlushAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Registers the supervisor, its collaborators and the launcher's hosted services.
	/// </summary>
	public static IServiceCollection AddBridgeLauncher(
		this IServiceCollection services,
		AgentInstallLayout layout,
		LaunchSupervisorOptions options,
		AuthenticodePolicy authenticode)
	{
		services.AddSingleton(layout);
		services.AddSingleton(options);
		services.AddSingleton(authenticode);
		services.AddSingleton(TimeProvider.System);
		services.AddSingleton<UpdateMarkerStore>();
		services.AddSingleton<LaunchPlanner>();
		services.AddSingleton<AgentVersionStore>();
		services.AddSingleton<BaselineSeeder>();
		services.AddSingleton<LegacyLayoutMigrator>();
		services.AddSingleton(sp => new AgentHealthFile(sp.GetRequiredService<AgentInstallLayout>().HealthFile, sp.GetRequiredService<TimeProvider>()));
		services.AddSingleton<IAgentProcessHost, ProcessAgentHost>();
		// Wrapped so that `HangupForwarder` can find the running worker.
		services.AddSingleton<ChildProcessTracker>(sp => new ChildProcessTracker(sp.GetRequiredService<IAgentProcessHost>()));
		// The supervisor starts its workers through the tracker.
		services.AddSingleton(sp => new LaunchSupervisor(
			sp.GetRequiredService<AgentInstallLayout>(),
			sp.GetRequiredService<UpdateMarkerStore>(),
			sp.GetRequiredService<LaunchPlanner>(),
			sp.GetRequiredService<AgentVersionStore>(),
			sp.GetRequiredService<BaselineSeeder>(),
			sp.GetRequiredService<LegacyLayoutMigrator>(),
			sp.GetRequiredService<AgentHealthFile>(),
			sp.GetRequiredService<ChildProcessTracker>(),
			sp.GetRequiredService<LaunchSupervisorOptions>(),
			sp.GetRequiredService<TimeProvider>(),
			sp.GetRequiredService<ILogger<LaunchSupervisor>>(),
			sp.GetRequiredService<AuthenticodePolicy>()));
		// Hosted services start in registration order, so the supervisor begins before the SIGHUP
		// handler is registered. A hangup in that gap gets the default action.
		services.AddHostedService<LauncherWorker>();
		services.AddHostedService<HangupForwarder>();

		return services;
	}
	
	/// <summary>
	/// Reads the installer's settings file, if there is one.
	/// </summary>
	internal static IConfiguration ReadInstallerConfiguration(string file)
	{
		// The file is optional: a missing file gives empty configuration. Then the Launcher
		// section binds to null, so default supervisor options are used, and
		// "Update:AllowUnsigned" reads as false.
		return new ConfigurationBuilder().AddIniFile(file, optional: true, reloadOnChange: false).Build();
	}
	
}
}

// ChildProcessTracker.cs -----------------------------------------------
// The worker child, where the `SIGHUP` forwarder can find it.
// -------------------------------------------

namespace VelleTia.Bridge.Launcher {
	/// <summary>
	/// Starts workers through the inner host and remembers the latest one.
	/// </summary>
	public sealed class ChildProcessTracker : IAgentProcessHost
	{
		private IAgentProcessHost inner;  
		
		private IAgentProcessHandle? _current;
		
		/// <summary>
		/// Wraps the given process host.
		/// </summary>
		public ChildProcessTracker(IAgentProcessHost inner)
		{
this.inner = inner;
		}
			
		/// <summary>
		/// The handle of the worker process currently running, or null
		/// between run instances.
		///
		/// Read on another thread, hence the volatile access.
		/// </summary>
		public IAgentProcessHandle? Current
		{
			// An exited or already disposed handle reads as null, so the hangup forwarder never signals
			// a worker that has exited. That process id may since belong to an unrelated process.
			get
			{
				IAgentProcessHandle? handle = Volatile.Read(ref _current);
				try { return handle is { HasExited: true } ? null : handle; }
				catch (InvalidOperationException) { return null; }
			}
		}
			
		/// <summary>
		/// Starts a worker and records its handle.
		/// </summary>
		public IAgentProcessHandle Start(string executable, IReadOnlyDictionary<string, string> environment)
		{
IAgentProcessHandle handle =  this.inner.Start(executable, environment);
			// Each start replaces the previous handle, so only the most recently started worker is
			// tracked. The volatile write pairs with the volatile read in Current, which runs on
			// the signal thread.
			Volatile.Write(ref _current,  handle);
			return handle;
		}
			
	}
}

// CommandForwarder.cs --------------------------------------------------
// CLI routing: any command line is handed to the installed agent
// executable, and this process exits with its exit code.
// -----------------------------------------------------------------------
namespace VelleTia.Bridge.Launcher {
	/// <summary>
	/// Passes a command line on to the installed agent executable.
	/// </summary>
	public sealed class CommandForwarder
	{
		private AgentInstallLayout layout;
		
		/// <summary>
		/// Creates a forwarder for the given install layout.
		/// </summary>
		public CommandForwarder(AgentInstallLayout layout)
		{
			this.layout = layout;
		}
			
		
		
		/// <summary>
		/// Whether these are CLI arguments rather than the `--console` flag that supervises directly.
		/// </summary>
		public static bool IsCommand(IReadOnlyList<string> args)
		{
			bool any = args.Count > 0;
			// Matching is case-insensitive, so "--CONSOLE" alone also runs the supervisor rather
			// than forwarding.
			bool notConsoleOnly = !(args.Count == 1 && string.Equals(args[0], "--console", StringComparison.OrdinalIgnoreCase));
			return any && notConsoleOnly;
		}
			
		/// <summary>
		/// The first existing agent executable: the current version, then its history, then the baseline.
		/// </summary>
		public string? ResolveExecutable()
		{
			UpdateMarker marker;
			try
			{
marker =  new UpdateMarkerStore( this.layout, NullLogger<UpdateMarkerStore>.Instance).Read();
			}
			catch (Exception ioException) when (ioException is IOException or UnauthorizedAccessException)
			{
// The initial marker keeps the search going with just the baseline, or whatever versions it lists.
marker =  UpdateMarker.Initial;
				// An unreadable state directory still leaves the install root
				// and its baseline — a damaged marker must not be the thing
				// that leaves the agent with nothing to run.
			}

			// The order of precedence is the marker's current version, then its history in stored
			// order. Names that fail IsValidVersionName are dropped before any path is built, so a
			// marker entry never becomes an arbitrary path.
			IEnumerable<string> versioned = new[] { marker.Version } .Concat(marker.History).Where(AgentInstallLayout.IsValidVersionName).Select(version => this.layout.AgentExecutable(version));
			// The baseline comes last, as the fallback when no versioned executable exists. The
			// result is null only when not one candidate file exists.
			return versioned.Append(this.layout.BaselineExecutable).FirstOrDefault(File.Exists);
		}
			
		
		
		/// <summary>
		/// Runs the resolved agent executable with the given arguments from
		/// its own directory and returns its exit code.
		/// </summary>
		public int Run(IReadOnlyList<string> args)
		{
string? executable =  this.ResolveExecutable();
			if (executable is null)
			{
				Console.Error.WriteLine($"error: no PelvoTor Bridge executable was found in {this.layout.Versions} nor in {this.layout.Baseline}. Reinstall the PelvoTor Bridge.");
				return 1;
			}

			ProcessStartInfo start = new(executable)
			{
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName(executable)!
			};
			foreach (string argument in args)
			{
				start.ArgumentList.Add(argument);
			}

			// Registered before the child starts, so a ^C arriving during the run never ends this
			// process before the exit code is relayed.
			Console.CancelKeyPress += (_, e) =>
			{
				// The terminal's ^C reaches the child as well as this process; this process stays to relay the child's own exit code.
				e.Cancel = true;
			};

			Process? child = Process.Start(start);
			try
			{
				if (child is null)
				{
					Console.Error.WriteLine($"error: could not start {executable}.");
					return 1;
				}

				// There is no timeout: this returns only when the agent exits, however long the
				// forwarded command runs.
				child.WaitForExit();
				return child.ExitCode;
			}
			finally
			{
				child?.Dispose();
			}
		}
			
	}
}

// HangupForwarder.cs ---------------------------------------------------
// Passes `SIGHUP` on to the running worker. Nothing is registered
// outside Linux.
// -----------------------------------------------------------------------
namespace VelleTia.Bridge.Launcher {
	/// <summary>
	/// Forwards `SIGHUP` to the running worker process.
	/// </summary>
	public sealed class HangupForwarder : IHostedService, IDisposable
	{
		private ChildProcessTracker children;  
		
		private ILogger<HangupForwarder> logger;  
		
		private PosixSignalRegistration? _registration;
		
		/// <summary>
		/// Creates the forwarder for the tracked worker.
		/// </summary>
		public HangupForwarder(ChildProcessTracker children, ILogger<HangupForwarder> logger)
		{
this.children = children;
		this.logger = logger;
		}
			
		/// <summary>
		/// Registers the `SIGHUP` handler on Linux.
		/// </summary>
		public Task StartAsync(CancellationToken cancellationToken)
		{
			if (!OperatingSystem.IsLinux())
			{
				return Task.CompletedTask;
			}

			// The callback runs on the runtime's signal-handling thread, not the host's thread,
			// which is why the tracker uses volatile access.
			this._registration = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
			{
				// Keep the default action of SIGHUP from terminating the launcher.
				context.Cancel = true;
				this.Forward();
			});

			return Task.CompletedTask;
		}
			
		/// <summary>
		/// Nothing to stop; the registration is released in <see cref="Dispose"/>.
		/// </summary>
		public Task StopAsync(CancellationToken cancellationToken)
		{
return Task.CompletedTask;
		}
			
		/// <summary>
		/// Releases the signal registration.
		/// </summary>
		public void Dispose()
		{
			// Disposing the registration restores the default SIGHUP action. Outside Linux the
			// registration is null and this does nothing.
			_registration?.Dispose();
		}
			
		// Sends `kill -HUP` to the tracked worker, if one is running.
		private void Forward()
		{
IAgentProcessHandle? worker =  children.Current;
			if (worker is null)
			{
				this.logger.LogInformation("SIGHUP received with no PelvoTor Bridge running; nothing to reload.");
				return;
			}

			try
			{
				// The signal is sent by running the external "kill" program. If it cannot be found
				// or started, the Win32Exception is caught below and only logged, so a failed
				// forward never brings down the launcher.
				ProcessStartInfo kill = new("kill") { UseShellExecute = false };
				kill.ArgumentList.Add("-HUP");
				kill.ArgumentList.Add(worker.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
				Process? process = Process.Start(kill);
					try
				
				{
					// The wait is capped at 5 seconds so a stuck kill cannot hold the signal
					// thread. The exit status of kill is not inspected before the message is
					// logged.
					process?.WaitForExit(TimeSpan.FromSeconds(5));
					this.logger.LogInformation("SIGHUP received; passed on to the PelvoTor Bridge (process {ProcessId}).", worker.Id);
				
				}
				
				finally
				
				{
if (process != null)
						((IDisposable)process).Dispose();
				}
			}
			catch (Exception processException) when (processException is Win32Exception or InvalidOperationException)
			{
				this.logger.LogWarning(processException, "Could not pass SIGHUP on to the PelvoTor Bridge (process {ProcessId}).", worker.Id);
			}
		}
			
	}
}

// LauncherWorker.cs ----------------------------------------------------
// Runs the supervisor for the lifetime of the host.
// -----------------------------------------------------------------------
namespace VelleTia.Bridge.Launcher {
	/// <summary>
	/// Hosted service that runs the launch supervisor until the host stops.
	/// </summary>
	public sealed class LauncherWorker : BackgroundService
	{
		private LaunchSupervisor supervisor;  
		
		/// <summary>
		/// Creates the worker for the given supervisor.
		/// </summary>
		public LauncherWorker(LaunchSupervisor supervisor)
		{
this.supervisor = supervisor;
		}
			
		/// <summary>
		/// Runs the supervisor until the stopping token fires.
		/// </summary>
		protected override Task ExecuteAsync(CancellationToken stoppingToken)
{
			return this.supervisor.RunAsync(stoppingToken);
		}
			
	}
}
