/*
 * Runs the server from the stubs build output and the bridge service as separate processes in a
 * BridgeFolder's temporary directory. It adds an HttpClient for the server's /control endpoints
 * and loopback echo listeners to act as local services. StartServerAsync must run before
 * EnrollAsync, DeviceAsync or ControlAsync, because ServerUrl only gets a real port from the
 * server's startup output. DisposeAsync kills the service and the server, waits for both to exit,
 * stops every echo listener and then disposes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VelleTia.Bridge.Tests;

/// <summary>
/// The stand-in server and the bridge service run as an operator runs them (each its own process, the
/// service with no command, PELVOTOR_BRIDGE_CONFIG/DATA and --control), in a temporary directory.
/// </summary>
internal sealed class OnlineBridge : BridgeFolder, IAsyncDisposable
{
    // tests/VelleTia.Bridge.Tests/bin/<Configuration>/net10.0/
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Output ends in bin/&lt;Configuration&gt;/net10.0, so five Parent steps reach the folder that
    /// holds tests and stubs. Output.Parent.Name is the build configuration, so the server is taken
    /// from the same configuration as the tests.
    /// </summary>
    private static readonly string ServerDll = Path.Combine(
        Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "PelvoTorServer", "bin", Output.Parent.Name, "net10.0", "PelvoTorServer.dll");

    private readonly HttpClient _http = new();
    private readonly List<TcpListener> _echoes = [];
    private Process? _server;
    private string _serverArgs = "";

    /// <summary>
    /// Port 0 lets the first start pick any free port. StartServerAsync then stores the real URL
    /// here, so every later start reuses that port.
    /// </summary>
    public string ServerUrl { get; private set; } = "http://127.0.0.1:0";

    /// <summary>Starts the stand-in; again after <see cref="StopServer"/>, on the same port and state.</summary>
    public async Task StartServerAsync(string args = "")
    {
        // Arguments are remembered only when given, together with a --state file under Root. A
        // restart called with no arguments therefore gets the same codes, settings and saved
        // server state.
        if (args.Length > 0)
            _serverArgs = $"{args} --state {Path.Combine(Root, "server.json")}";
        _server = Process.Start(new ProcessStartInfo("dotnet", $"{ServerDll} --urls {ServerUrl} {_serverArgs}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        string? line;
        while ((line = await _server.StandardOutput.ReadLineAsync()) is not null && !line.Contains("Now listening on: "))
        {
        }
        ServerUrl = line![(line.IndexOf("http", StringComparison.Ordinal))..].Trim();
        // Keeps draining standard output in the background, so the server never blocks on a full
        // pipe.
        _ = _server.StandardOutput.ReadToEndAsync();
    }

    public void StopServer()
    {
        // Kills the whole process tree and waits, so the port is released before StartServerAsync
        // binds it again.
        _server!.Kill(true);
        _server.WaitForExit();
    }

    public Task<(int Exit, string Output, string Error)> EnrollAsync(string code, string? server = null) =>
        RunAsync("enroll", "--server", server ?? ServerUrl, "--code", code);

    /// <summary>What the stand-in has seen of the (first) bridge.</summary>
    public async Task<JsonNode> DeviceAsync() =>
        JsonNode.Parse(await _http.GetStringAsync(ServerUrl + "/control/state"))!["devices"]![0]!;

    public async Task<JsonNode?> ControlAsync(string pathAndQuery)
    {
        using var response = await _http.PostAsync(ServerUrl + pathAndQuery, null);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task<JsonNode> DeviceAsync(Func<JsonNode, bool> until)
    {
        // Polls the first device every 200 ms for up to 30 s. On timeout, the exception shows the
        // last device state seen.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
            if (await DeviceAsync() is var device && until(device)) return device;
            else if (DateTime.UtcNow > deadline) throw new TimeoutException($"The stand-in never saw that; last: {device}");
    }

    /// <summary>A local service that echoes what it reads.</summary>
    public int StartEcho()
    {
        // Port 0 gives a free loopback port, which is returned to the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _echoes.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each accepted client gets its own task that writes back everything it reads
                // until the client closes.
                _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream()); });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // Either process may never have been started, so each step is null-conditional.
        foreach (var process in new[] { Service, _server })
        {
            process?.Kill(true);
            await (process?.WaitForExitAsync() ?? Task.CompletedTask);
            process?.Dispose();
        }
        _echoes.ForEach(echo => echo.Stop());
        _http.Dispose();
        Dispose();
    }
}
