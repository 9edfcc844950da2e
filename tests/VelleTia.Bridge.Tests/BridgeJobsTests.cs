/*
 * End-to-end tests that run the bridge the way an operator would, each against its own temporary
 * folder. Commands go through the real command tree with the folder's configuration, data and
 * socket paths appended. The service runs either in this process as a generic host or as the built
 * executable in a child process. Tests check outcomes through the command output and exit codes,
 * the saved configuration file, the service's IPC status and its log file. On Linux, signals are
 * sent to the child process through libc kill.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelleTia.Bridge.Cli;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

/// <summary>
/// The collection name is shared through BridgeFolder.Alone, and turning off parallelization keeps
/// its tests from running beside other collections.
/// </summary>
[CollectionDefinition(BridgeFolder.Alone, DisableParallelization = true)]
public sealed class AloneCollection;

/// <summary>The bridge's own jobs (issue 3), each run as an operator runs it, on a temporary folder.</summary>
public sealed class BridgeJobsTests
{
    [Fact]
    public async Task Services_are_added_listed_edited_and_removed_in_bridge_json()
    {
        using var bridge = new BridgeFolder();

        // The alias is set at creation and renamed to www before the later steps, so every command
        // after the rename must use the new alias.
        Assert.Equal(0, (await bridge.RunAsync("services", "add", "--alias", "web", "--host", "127.0.0.1", "--port", "8080")).Code);
        Assert.Equal(0, (await bridge.RunAsync("services", "edit", "web", "--alias", "www")).Code);
        Assert.Equal(0, (await bridge.RunAsync("services", "edit", "www", "--disable")).Code);
        var moved = await bridge.RunAsync("services", "edit", "www", "--host", "10.0.0.9");
        // The flags are checked before anything is saved, so the service stays disabled from the
        // earlier --disable.
        var both = await bridge.RunAsync("services", "edit", "www", "--enable", "--disable");
        var list = await bridge.RunAsync("services", "list");

        Assert.Equal((1, DestinationLock.Message("www", "127.0.0.1", 8080)), (moved.Code, moved.Error.Trim()));
        Assert.Equal((1, "Use either --enable or --disable, not both."), (both.Code, both.Error.Trim()));
        // The last column reads no because the --disable is still in effect after the rejected
        // --enable --disable.
        Assert.Matches(@"www\s+127\.0\.0\.1\s+8080\s+no", list.Output);

        Assert.Equal(0, (await bridge.RunAsync("services", "remove", "www")).Code);
        var unknown = await bridge.RunAsync("services", "remove", "www");
        Assert.Equal((1, $"No service 'www' in {bridge.Config}."), (unknown.Code, unknown.Error.Trim()));
        // The file still exists after the last removal, so Load returns a configuration whose
        // service list is empty.
        Assert.Empty(new BridgeConfigurationStore(bridge.Config).Load()!.Services);
    }

    [Fact]
    public async Task Service_started_without_a_command_answers_status_live_then_from_its_state_file()
    {
        using var bridge = new BridgeFolder();
        // Without stopOnStdin the child ignores its redirected stdin, so only the signal below can
        // end it normally.
        using var service = bridge.StartProcess(stopOnStdin: false);
        try
        {
            // With no configuration file yet, the service starts and reports NotConfigured;
            // StatusAsync polls until it answers.
            await bridge.StatusAsync(status => status.Connection == IpcConnectionState.NotConfigured);
            // Saving a server URL with no enrollment moves the live status to NotEnrolled without
            // a restart.
            new BridgeConfigurationStore(bridge.Config).Save(new BridgeConfiguration { ServerUrl = "http://127.0.0.1:9" });
            await bridge.StatusAsync(status => status.Connection == IpcConnectionState.NotEnrolled);
            Assert.Contains("Connection:   not enrolled", (await bridge.RunAsync("status")).Output);

            // What Ctrl-C does: the host stops the same way on SIGINT and SIGTERM (a background run may ignore SIGINT).
            Assert.Equal(0, BridgeFolder.kill(service.Id, 15));
            // The wait is capped at 15 seconds so a service that ignores SIGTERM fails the test
            // rather than hanging it.
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally
        {
            // This runs even if an assertion or the timeout threw, so no child process outlives
            // the test.
            service.Kill(entireProcessTree: true);
            service.WaitForExit();
        }

        // The service has exited, so status now comes from what the service left in the data
        // folder rather than over IPC.
        var stopped = await bridge.RunAsync("status");
        Assert.Equal(0, service.ExitCode);
        Assert.Contains("Service:      not running", stopped.Output);
        Assert.Contains("Connection:   stopped", stopped.Output);
        // Single also asserts that exactly one log file was written under data/logs.
        Assert.Contains("starting", File.ReadAllText(Directory.GetFiles(Path.Combine(bridge.Data, "logs"), "*.log").Single()));
    }

    [Fact]
    public async Task Services_test_runs_in_the_service_and_without_it_in_the_command()
    {
        using var bridge = new BridgeFolder();
        // Port 0 lets the system pick a free port, and the listener accepts connections on it.
        using var listening = new TcpListener(IPAddress.Loopback, 0);
        listening.Start();
        // This socket is bound but never listens, so its port is reserved yet refuses connections.
        using var closed = new Socket(SocketType.Stream, ProtocolType.Tcp);
        closed.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        bridge.Write(("up", ((IPEndPoint)listening.LocalEndpoint).Port), ("down", ((IPEndPoint)closed.LocalEndPoint!).Port));

        using (var host = await bridge.StartHostAsync())
        {
            // While the host runs, the test command is answered by the service and its wording
            // says so.
            var up = await bridge.RunAsync("services", "test", "up");
            var down = await bridge.RunAsync("services", "test", "down");
            Assert.Equal(0, up.Code);
            Assert.Contains("reachable from the PelvoTor Bridge service", up.Output);
            Assert.Equal(1, down.Code);
            Assert.Contains("not reachable from the PelvoTor Bridge service", down.Error);
            await host.StopAsync();
        }

        // Once the host has stopped, the command probes the destination itself, so its output has
        // no mention of the service.
        var alone = await bridge.RunAsync("services", "test", "up");
        var aloneDown = await bridge.RunAsync("services", "test", "down");
        Assert.Equal((0, 1), (alone.Code, aloneDown.Code));
        Assert.StartsWith("'up' (127.0.0.1:", alone.Output);
        Assert.DoesNotContain("Bridge service", alone.Output + aloneDown.Error);
    }

    [Fact]
    public async Task Update_says_nothing_is_assigned_and_fails_without_the_service()
    {
        using var bridge = new BridgeFolder();
        using (var host = await bridge.StartHostAsync())
        {
            // With nothing assigned, both the check and the update exit 0 and report that no
            // update is waiting.
            var check = await bridge.RunAsync("update", "--check");
            var update = await bridge.RunAsync("update");
            Assert.Equal((0, 0), (check.Code, update.Code));
            Assert.Contains("Update:       none", check.Output);
            Assert.StartsWith("No update is waiting for approval", update.Output);
            await host.StopAsync();
        }

        // Without a running service, update exits 1 instead of answering from files.
        var stopped = await bridge.RunAsync("update");
        Assert.Equal(1, stopped.Code);
        Assert.StartsWith("The PelvoTor Bridge service is not running", stopped.Error);
    }

    [Fact]
    public async Task Hand_edits_and_SIGHUP_reach_the_service_and_closing_stdin_stops_it()
    {
        using var bridge = new BridgeFolder();
        // A linked configuration file (as configuration tools keep one): an edit of its target is
        // not seen by the watcher, SIGHUP is how it reaches the service.
        var target = Path.Combine(bridge.Root, "managed.json");
        File.WriteAllText(target, "{}");
        // Config is a symbolic link to target, so writes to target below change the configuration
        // without touching the watched path.
        File.CreateSymbolicLink(bridge.Config, target);
        using var service = bridge.StartProcess(stopOnStdin: true);
        try
        {
            await bridge.StatusAsync(status => status.Connection == IpcConnectionState.NotConfigured);
            File.WriteAllText(target, """{ "server_url": "http://127.0.0.1:9" }""");
            // Signal 1 is SIGHUP, the only thing that makes the service reload after the edit of
            // the link's target.
            Assert.Equal(0, BridgeFolder.kill(service.Id, 1));
            await bridge.StatusAsync(status => status.ServerUrl == "http://127.0.0.1:9");

            // Deleting the link removes only the link, and the plain file written next is a change
            // the watcher picks up.
            File.Delete(bridge.Config);
            bridge.Write(("db", 5432));
            await bridge.StatusAsync(status => status.Services.Count == 1);

            // The child was started with VELLETIA_STOP_ON_STDIN set, so end of input on stdin
            // makes it shut down with exit code 0.
            service.StandardInput.Close();
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally
        {
            service.Kill(entireProcessTree: true);
            service.WaitForExit();
        }

        Assert.Equal(0, service.ExitCode);
        Assert.Contains("Connection:   stopped", (await bridge.RunAsync("status")).Output);
    }

    [Fact]
    public async Task A_peer_that_may_not_change_is_refused_and_tray_is_refused_on_Linux()
    {
        using var bridge = new BridgeFolder();
        // The option is registered after AddBridge, so it replaces the default and the IPC peer no
        // longer counts as the service account.
        using var host = await bridge.StartHostAsync(services =>
            services.AddSingleton(new BridgeIpcOptions { ServiceAccountOverride = "someone-else" }));

        var refused = await Assert.ThrowsAsync<BridgeIpcException>(() =>
            bridge.Client.AddServiceAsync(new AddServiceRequest { Name = "db", Host = "127.0.0.1", Port = 5432 }));
        Assert.Equal(IpcErrorCodes.AccessDenied, refused.Code);
        Assert.False(File.Exists(bridge.Config));
        Assert.False((await bridge.Client.GetStatusAsync()).CallerCanChange);

        var tray = await bridge.RunAsync("tray");
        // The tray command is refused at once on this platform, and the host is not involved in
        // that answer.
        Assert.Equal((1, "The tray is only available on Windows. On Linux use 'status' and the other commands."), (tray.Code, tray.Error.Trim()));
        await host.StopAsync();
    }
}

/// <summary>A temporary configuration, data folder and control socket, and the ways to run the bridge on them.</summary>
internal class BridgeFolder : IDisposable
{
    /// <summary>Tests with short deadlines run after the others, alone: services starting beside them can make them miss.</summary>
    public const string Alone = "alone";

    /// <summary>
    /// Each instance gets its own new temporary directory, and Dispose deletes it along with
    /// everything the test wrote.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("br").FullName;

    public string Config => Path.Combine(Root, "bridge.json");

    public string Data => Path.Combine(Root, "data");

    public string Control => Path.Combine(Root, "ctl.sock");

    /// <summary>
    /// Each read builds a new client on the socket path.
    /// </summary>
    public BridgeIpcClient Client => new(IpcEndpoint.Resolve(Control));

    /// <summary>Writes bridge.json with these services on 127.0.0.1.</summary>
    public void Write(params (string Name, int Port)[] services) => new BridgeConfigurationStore(Config).Save(new BridgeConfiguration
    {
        Services = [.. services.Select(s => new BridgeServiceEntry { ServiceKey = Guid.NewGuid(), Name = s.Name, Host = "127.0.0.1", Port = s.Port })],
    });

    /// <summary>One command line through the real command tree.</summary>
    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] command)
    {
        // Output and error go to in-memory writers, so the test reads them without touching the
        // console.
        var (output, error) = (new StringWriter(), new StringWriter());
        var code = await new BridgeCommandLine(output, error).Build()
            .Parse([.. command, "--config", Config, "--data", Data, "--control", Control]).InvokeAsync();
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>The service in this process, as BridgeHost builds it (less its Serilog set-up).</summary>
    public async Task<IHost> StartHostAsync(Action<IServiceCollection>? change = null)
    {
        // DisableDefaults leaves out the default configuration sources and logging, so the host is
        // built only from AddBridge and the change callback.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddBridge(BridgePaths.Resolve(Config, Data, Control));
        // The callback runs after AddBridge, so a type it registers again is the one returned when
        // that service is resolved singly.
        change?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>The process <see cref="StartProcess"/> started last.</summary>
    protected Process? Service { get; private set; }

    /// <summary>The built program as the service: no command, the locations from the environment.</summary>
    public Process StartProcess(bool stopOnStdin)
    {
        // Only --control is passed and no command is given, so the program runs as the service and
        // reads the other two locations from the environment.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "pelvotor-bridge"), ["--control", Control])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment[BridgePaths.ConfigurationFileVariable] = Config;
        start.Environment[BridgePaths.DataRootVariable] = Data;
        // The environment starts as a copy of the test runner's, so the variable is cleared first
        // to keep the caller's choice the only source.
        start.Environment.Remove("VELLETIA_STOP_ON_STDIN");
        if (stopOnStdin)
            start.Environment["VELLETIA_STOP_ON_STDIN"] = "1";
        // Service records the last process started, and the caller still owns it.
        var process = Service = Process.Start(start)!;
        // Reading both redirected streams asynchronously keeps the child from blocking on a full
        // pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>The service's status over its IPC once <paramref name="until"/> holds.</summary>
    public async Task<BridgeStatusInfo> StatusAsync(Func<BridgeStatusInfo, bool> until)
    {
        BridgeStatusInfo? status = null;
        // Polls every 200 ms for up to 30 seconds and treats an unavailable service as not started
        // yet.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            try { status = await Client.GetStatusAsync(); }
            catch (BridgeServiceUnavailableException) { continue; }
            if (until(status)) return status;
        }
        // The last status seen, if any, goes into the message to show how far the service got.
        throw new TimeoutException($"Status never matched; last: {status?.Connection} {status?.Detail}");
    }

    /// <summary>
    /// Calls the C library's kill; it returns 0 when the signal was delivered.
    /// </summary>
    [DllImport("libc")]
    public static extern int kill(int pid, int signal);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
