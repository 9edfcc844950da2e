/*
 * Tests the tray's ConfigurationModel through the real BridgeIpcClient. Some tests run against the
 * built bridge service, and for enrollment the stub server, started by RunningBridge in a
 * temporary folder. Others run against a socket path in a folder that does not exist, where no
 * service can answer. RunningBridge owns that folder and every process it starts, and Dispose
 * kills the processes before deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray.Tests;

// ConfigurationModel through the real BridgeIpcClient: against the built bridge service (and the stand-in
// server for enrollment) run as processes, and against an endpoint where nothing listens.
public class ConfigurationModelTests
{
    [Fact]
    public async Task The_window_changes_reach_the_running_service_and_its_bridge_json()
    {
        using var bridge = new RunningBridge();
        var model = await bridge.StartServiceAsync();
        // A listener on a free port, so TestAsync has a destination that answers. It is stopped
        // after the test.
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        var port = ((IPEndPoint)target.LocalEndpoint).Port;

        // A fresh folder has no credential, so the model shows NotEnrolled.
        Assert.Equal(ConnectionIndicator.NotEnrolled, model.Connection);
        Assert.Equal(new OperationOutcome(true, "Added 'db'."), await model.AddAsync(new ServiceInput("db", "127.0.0.1", port, true)));
        var key = Assert.Single(model.Rows).ServiceKey;
        Assert.True((await model.TestAsync(key)).Succeeded);
        target.Stop();
        // Host and port are not part of an edit: the stored destination stays.
        Assert.Equal(new OperationOutcome(true, "Saved 'pg'."), await model.EditAsync(key, new ServiceInput("pg", "localhost", 1, false)));
        Assert.True((await model.SetAutoUpdateAsync(false)).Succeeded);

        var file = JsonDocument.Parse(File.ReadAllText(bridge.Config)).RootElement;
        var service = file.GetProperty("services")[0];
        Assert.Equal(("pg", "127.0.0.1", port, false, false), (service.GetProperty("name").GetString(), service.GetProperty("host").GetString(),
            service.GetProperty("port").GetInt32(), service.GetProperty("enabled").GetBoolean(), file.GetProperty("auto_update").GetBoolean()));
        // A disabled service shows 'No' as its Enabled text and 'Disabled' as its tunnel text.
        Assert.Equal(("pg", "No", "Disabled"), (model.Rows[0].Name, model.Rows[0].Enabled, model.Rows[0].Tunnel.Text));

        // The message starts with the removal and may go on after it.
        Assert.StartsWith("Removed 'pg'.", (await model.RemoveAsync(key)).Message);
        Assert.Empty(model.Rows);
        Assert.Equal(0, JsonDocument.Parse(File.ReadAllText(bridge.Config)).RootElement.GetProperty("services").GetArrayLength());
    }

    [Fact]
    public async Task Enrolling_from_the_window_connects_the_service_to_the_server()
    {
        using var bridge = new RunningBridge();
        var server = await bridge.StartServerAsync("--codes CODE1 --agent-codes AGENT1");
        var model = await bridge.StartServiceAsync();

        // The server's refusal comes back verbatim.
        var refused = await model.EnrollAsync(server, "AGENT1");
        Assert.False(refused.Succeeded);
        Assert.StartsWith("PelvoTor refused the enrollment code: it was generated for an agent", refused.Message);

        var enrolled = await model.EnrollAsync(server, "CODE1");
        Assert.True(enrolled.Succeeded, enrolled.Message);
        // Enrollment returns before the service has connected, so the model is refreshed until it
        // shows Connected.
        await bridge.RefreshUntilAsync(model, () => model.Connection == ConnectionIndicator.Connected);
        Assert.Equal(("Server: " + server, $"Enrolled: this Bridge is {model.Status!.BridgeId}. It connects within a few seconds."),
            (model.ServerText, enrolled.Message));
    }

    /// <summary>
    /// A socket path inside a random folder that is never created, so no service listens there.
    /// </summary>
    private static ConfigurationModel Model() => new(new BridgeIpcClient(
        IpcEndpoint.Resolve(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bridge.sock"))));

    [Fact]
    public async Task With_no_service_the_window_says_so_and_offers_nothing()
    {
        var model = Model();

        // Refreshing with no service does not throw; it leaves Status null and fills the footer
        // instead.
        await model.RefreshAsync();

        Assert.Null(model.Status);
        Assert.Equal(("Service not running", ConnectionIndicator.Disconnected), (model.Unavailable, model.Connection));
        Assert.Equal(new FooterLine("Service not running. The window retries every few seconds.", true), model.Message);
        Assert.Empty(model.Rows);
        Assert.False(model.CanChange);
    }

    [Fact]
    public async Task Enrollment_with_a_blank_field_is_refused_without_a_call()
    {
        var model = Model();

        // A code made only of a space counts as blank.
        var outcome = await model.EnrollAsync("http://127.0.0.1:5080", " ");

        // A call would have failed with "Service not running: ...".
        Assert.Equal(new OperationOutcome(false, "Enter the PelvoTor server URL and the enrollment code."), outcome);
        // The same outcome is also shown in the footer.
        Assert.Equal(outcome.Message, model.Message!.Text);
    }

    [Fact]
    public async Task A_change_with_no_service_reports_it_in_the_footer()
    {
        var model = Model();

        var outcome = await model.AddAsync(new ServiceInput("db", "127.0.0.1", 5432, true));

        Assert.False(outcome.Succeeded);
        Assert.StartsWith("Service not running: ", outcome.Message);
    }
}

/// <summary>The built bridge service (and the stand-in server) as processes on a temporary folder.</summary>
internal sealed class RunningBridge : IDisposable
{
    // tests/VelleTia.Bridge.Tray.Tests/bin/<Configuration>/net48/
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Output ends in bin/&lt;Configuration&gt;/net48, so five Parent steps reach the folder that
    /// holds the service's and the stub server's projects.
    /// </summary>
    private static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;

    /// <summary>
    /// A folder unique to each instance, which holds bridge.json, the data folder and the control
    /// socket.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> _processes = [];

    public string Config => Path.Combine(_dir, "bridge.json");

    /// <summary>Starts the service with no command and waits until the model reads its status.</summary>
    public async Task<ConfigurationModel> StartServiceAsync()
    {
        // The service's executable, taken from the same build configuration as the tests.
        var start = Start(Path.Combine(Root, "004_VelleTiaBridge", "bin", Output.Parent.Name, "net10.0", "pelvotor-bridge"),
            $"--control {Path.Combine(_dir, "ctl.sock")}");
        start.Environment["PELVOTOR_BRIDGE_CONFIG"] = Config;
        start.Environment["PELVOTOR_BRIDGE_DATA"] = Path.Combine(_dir, "data");
        // Taken out of the inherited environment, so a value set for the test runner does not
        // reach the service.
        start.Environment.Remove("VELLETIA_STOP_ON_STDIN");
        // Drains standard output in the background so the service never blocks on a full pipe.
        Run(start).BeginOutputReadLine();
        var model = new ConfigurationModel(new BridgeIpcClient(IpcEndpoint.Resolve(Path.Combine(_dir, "ctl.sock"))));
        // The model reads a status only once the service answers on the control socket.
        await RefreshUntilAsync(model, () => model.Status is not null);
        return model;
    }

    /// <summary>Starts the stand-in on a free loopback port; its URL.</summary>
    public async Task<string> StartServerAsync(string args)
    {
        // Port 0 lets the server pick a free loopback port, which is read back from its 'Now
        // listening on: ' line.
        var server = Run(Start("dotnet",
            $"{Path.Combine(Root, "stubs", "PelvoTorServer", "bin", Output.Parent.Name, "net10.0", "PelvoTorServer.dll")} --urls http://127.0.0.1:0 {args}"));
        string? line;
        while ((line = await server.StandardOutput.ReadLineAsync()) is not null && !line.Contains("Now listening on: "))
        {
        }
        // Keeps draining the server's output after the URL has been read.
        _ = server.StandardOutput.ReadToEndAsync();
        return line!.Substring(line.IndexOf("http", StringComparison.Ordinal)).Trim();
    }

    public async Task RefreshUntilAsync(ConfigurationModel model, Func<bool> condition)
    {
        // Refreshes every 200 ms for up to 20 s. The failing assertion carries the model's footer
        // text, to show what the window read last.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(200))
        {
            await model.RefreshAsync();
            if (condition())
                return;
            Assert.True(DateTime.UtcNow < deadline, "The window never read that: " + model.Message?.Text);
        }
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        // The processes have exited by now, so the folder and everything in it can be deleted
        // recursively.
        Directory.Delete(_dir, true);
    }

    private static ProcessStartInfo Start(string file, string args) =>
        new(file, args) { UseShellExecute = false, RedirectStandardOutput = true };

    private Process Run(ProcessStartInfo start)
    {
        var process = Process.Start(start)!;
        _processes.Add(process);
        return process;
    }
}
