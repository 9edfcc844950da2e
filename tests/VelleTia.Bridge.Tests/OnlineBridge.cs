using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using VelleTia.Bridge.Cli;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

/// <summary>
/// The stand-in server and the bridge service run as an operator runs them (each its own process, the
/// service with no command, PELVOTOR_BRIDGE_CONFIG/DATA and --control), in a temporary directory.
/// </summary>
internal sealed class OnlineBridge : IAsyncDisposable
{
    // tests/VelleTia.Bridge.Tests/bin/<Configuration>/net10.0/
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    private static readonly string ServerDll = Path.Combine(
        Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "PelvoTorServer", "bin", Output.Parent.Name, "net10.0", "PelvoTorServer.dll");

    private readonly string _dir = Directory.CreateTempSubdirectory("online-").FullName;
    private readonly HttpClient _http = new();
    private readonly List<TcpListener> _echoes = [];
    private Process? _server, _service;
    private string _serverArgs = "";

    public string Config => Path.Combine(_dir, "bridge.json");
    public string Data => Path.Combine(_dir, "data");
    public string Control => Path.Combine(_dir, "ctl.sock");
    public string ServerUrl { get; private set; } = "http://127.0.0.1:0";
    public BridgeIpcClient Ipc => new(IpcEndpoint.Resolve(Control));

    /// <summary>Starts the stand-in; again after <see cref="StopServer"/>, on the same port and state.</summary>
    public async Task StartServerAsync(string args = "")
    {
        if (args.Length > 0)
            _serverArgs = $"{args} --state {Path.Combine(_dir, "server.json")}";
        _server = Start("dotnet", $"{ServerDll} --urls {ServerUrl} {_serverArgs}", null);
        string? line;
        while ((line = await _server.StandardOutput.ReadLineAsync()) is not null && !line.Contains("Now listening on: "))
        {
        }
        ServerUrl = line![(line.IndexOf("http", StringComparison.Ordinal))..].Trim();
        _ = _server.StandardOutput.ReadToEndAsync();
    }

    public void StopServer()
    {
        _server!.Kill(true);
        _server.WaitForExit();
    }

    public void StartService() => _service = Start("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "pelvotor-bridge.dll")} --control {Control}",
        new() { ["PELVOTOR_BRIDGE_CONFIG"] = Config, ["PELVOTOR_BRIDGE_DATA"] = Data, ["VELLETIA_STOP_ON_STDIN"] = null });

    /// <summary>One command line of the bridge program, as Main runs it, on this bridge's files.</summary>
    public async Task<(int Exit, string Output, string Error)> CliAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var exit = await new BridgeCommandLine(output, error).Build()
            .Parse([.. args, "--config", Config, "--data", Data, "--control", Control]).InvokeAsync();
        return (exit, output.ToString(), error.ToString());
    }

    public Task<(int Exit, string Output, string Error)> EnrollAsync(string code, string? server = null) =>
        CliAsync("enroll", "--server", server ?? ServerUrl, "--code", code);

    /// <summary>What the stand-in has seen of the (first) bridge.</summary>
    public async Task<JsonNode> DeviceAsync() =>
        JsonNode.Parse(await _http.GetStringAsync(ServerUrl + "/control/state"))!["devices"]![0]!;

    public async Task<JsonNode?> ControlAsync(string pathAndQuery)
    {
        using var response = await _http.PostAsync(ServerUrl + pathAndQuery, null);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The service's status over its IPC once <paramref name="until"/> holds.</summary>
    public async Task<BridgeStatusInfo> StatusAsync(Func<BridgeStatusInfo, bool> until)
    {
        BridgeStatusInfo? status = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            try { status = await Ipc.GetStatusAsync(); }
            catch (BridgeServiceUnavailableException) { continue; }
            if (until(status)) return status;
        }
        throw new TimeoutException($"Status never matched; last: {status?.Connection} {status?.Detail}");
    }

    public async Task<JsonNode> DeviceAsync(Func<JsonNode, bool> until)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
            if (await DeviceAsync() is var device && until(device)) return device;
            else if (DateTime.UtcNow > deadline) throw new TimeoutException($"The stand-in never saw that; last: {device}");
    }

    /// <summary>A local service that echoes what it reads.</summary>
    public int StartEcho()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _echoes.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream()); });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var process in new[] { _service, _server })
        {
            process?.Kill(true);
            await (process?.WaitForExitAsync() ?? Task.CompletedTask);
            process?.Dispose();
        }
        _echoes.ForEach(echo => echo.Stop());
        _http.Dispose();
        Directory.Delete(_dir, true);
    }

    private static Process Start(string file, string args, Dictionary<string, string?>? environment)
    {
        var start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var (name, value) in environment ?? [])
            if (value is null) start.Environment.Remove(name); else start.Environment[name] = value;
        var process = Process.Start(start)!;
        if (environment is not null)
            process.BeginOutputReadLine();
        return process;
    }
}
