// A STAND-IN for the PelvoTor server. The real server commands many bridges and is not rebuilt here; this program
// serves only what the bridge calls, on loopback, doing the real work (codes are spent, secrets and tokens checked,
// bytes relayed), so the bridge can be run against it:
//   POST /agents/enroll, POST /agents/token, WebSocket /agent, WebSocket /tunnel/{id}, GET /updates/{version},
//   and /control/... for what a person would do on the server (probe, assign an update, revoke, look at what came in).
// Start: dotnet run --project stubs/PelvoTorServer -- --urls http://127.0.0.1:5080 --codes CODE1,CODE2
//          [--agent-codes CODE3] [--token-seconds 300] [--heartbeat-seconds 15] [--state FILE]
// --codes are bridge enrollment codes, --agent-codes codes made for an agent (a bridge gets them refused as the wrong
// kind); each is usable once. --state keeps the enrolled bridges, spent codes and tokens across restarts of the stand-in.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Identity;
using VelleTia.Contracts.Messages;
using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Messages.ServerToAgent;
using VelleTia.Contracts.Messaging;
using VelleTia.Contracts.Serialization;
using VelleTia.Contracts.Tunnels;

// An ASP.NET Core app keeps all of its state in the top-level dictionaries below, and saves only
// codes, devices and tokens through Save, which callers run under the codes lock. Enrollment
// spends a code and mints a device id and secret, and the token endpoint swaps that secret for a
// random hex grant. A grant opens the /agent socket, where RunLinkAsync requires the device's own
// Hello first and then acknowledges and dispatches every later message. BridgeServicesReported
// makes Assign open one loopback listener per service. A client on such a port makes TunnelAsync
// send OpenTunnel and wait on a Pairing for the bridge's data socket on the tunnel route, and
// RelayAsync then copies bytes both ways until one side ends.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
// Open sockets do not hold a stop: the bridge is meant to see the server go away.
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
var app = builder.Build();
app.UseWebSockets();

var json = NowContractsJson.Options;
var log = app.Logger;
var tokenLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("token-seconds", 300));
var heartbeatSeconds = app.Configuration.GetValue("heartbeat-seconds", 15);
var statePath = app.Configuration["state"];
var devices = new ConcurrentDictionary<Guid, Device>();
var grants = new ConcurrentDictionary<string, Grant>(StringComparer.Ordinal);
var pairings = new ConcurrentDictionary<Guid, Pairing>();
var probes = new ConcurrentDictionary<Guid, TaskCompletionSource<TunnelTargetProbed>>();
var codes = new Dictionary<string, DeviceKind>(StringComparer.Ordinal);
var spent = new List<string>();
AssignedUpdate? update = null;
long nextTargetId = 0;

foreach (var code in Split(app.Configuration["codes"])) codes[code] = DeviceKind.Bridge;
foreach (var code in Split(app.Configuration["agent-codes"])) codes[code] = DeviceKind.Agent;
if (statePath is not null && File.Exists(statePath) && NowContractsJson.Deserialize<Saved>(File.ReadAllText(statePath)) is { } saved)
{
    spent.AddRange(saved.Spent);
    spent.ForEach(code => codes.Remove(code));
    foreach (var d in saved.Devices) devices[d.Id] = new Device(d.Id, d.Secret, d.Hostname, d.Kind) { Revoked = d.Revoked };
    // Issued tokens stay valid across a restart, as a real server's signed tokens do.
    foreach (var g in saved.Tokens ?? []) if (devices.TryGetValue(g.Device, out var d)) grants[g.Token] = new Grant(d, g.ExpiresAt);
}
log.LogInformation("Stand-in PelvoTor server: {Codes} unspent code(s), {Devices} enrolled device(s), tokens live {Seconds}s.", codes.Count, devices.Count, tokenLifetime.TotalSeconds);

app.MapPost(AgentIdentity.EnrollPath, async (HttpContext http) =>
{
    if (await ReadAsync<AgentEnrollRequest>(http) is not { } request) return Results.BadRequest();
    var kind = request.Kind ?? DeviceKind.Agent;
    Device device;
    lock (codes)
    {
        if (!codes.TryGetValue(request.EnrollmentCode, out var made)) return Refuse(AgentIdentity.InvalidEnrollmentCode);
        // A code of the other kind is refused and stays unspent, for the device it was made for.
        if (made != kind) return Refuse(AgentIdentity.EnrollmentCodeWrongKind);
        codes.Remove(request.EnrollmentCode);
        spent.Add(request.EnrollmentCode);
        device = new Device(Guid.NewGuid(), AgentIdentity.DeviceSecretPrefix + RandomHex(), request.Hostname, kind);
        devices[device.Id] = device;
        Save();
    }
    log.LogInformation("Enrolled {Kind} {Id} ({Host}, {Os}, version {Version}).", kind, device.Id, request.Hostname, request.Os, request.Version);
    return Results.Json(new AgentEnrollResponse(device.Id, device.Secret), json);
});

app.MapPost(AgentIdentity.TokenPath, async (HttpContext http) =>
{
    if (await ReadAsync<AgentTokenRequest>(http) is not { } request) return Results.BadRequest();
    if (!devices.TryGetValue(request.AgentId, out var device) || device.Revoked ||
        !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(device.Secret), Encoding.UTF8.GetBytes(request.DeviceSecret)))
    {
        log.LogWarning("Refused a token for {Id}.", request.AgentId);
        return Refuse(AgentIdentity.InvalidDeviceCredential);
    }
    var now = DateTimeOffset.UtcNow;
    foreach (var (old, grant) in grants)
        if (grant.ExpiresAt <= now) grants.TryRemove(old, out _);
    var token = RandomHex();
    grants[token] = new Grant(device, now + tokenLifetime);
    Interlocked.Increment(ref device.Tokens);
    lock (codes) Save();
    return Results.Json(new AgentTokenResponse(token, AgentIdentity.TokenType, (int)tokenLifetime.TotalSeconds), json);
});

app.Map("/agent", async (HttpContext http) =>
{
    if (Authenticate(http) is not { } grant) { http.Response.StatusCode = 401; return; }
    if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    await RunLinkAsync(new Link(grant.Device, socket, $"{http.Request.Scheme}://{http.Request.Host}") { ExpiresAt = grant.ExpiresAt });
});

app.Map(TunnelProtocol.Route, async (HttpContext http, Guid tunnelSessionId) =>
{
    if (Authenticate(http) is not { } grant) { http.Response.StatusCode = 401; return; }
    if (!pairings.TryGetValue(tunnelSessionId, out var pairing) || pairing.Device != grant.Device) { http.Response.StatusCode = 404; return; }
    if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    if (pairing.Socket.TrySetResult(socket)) await pairing.Done.Task;
    else await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "This tunnel session already has its data socket.", default);
});

app.MapGet("/updates/{version}", (HttpContext http, string version) =>
    Authenticate(http) is null ? Results.Unauthorized()
    : update is { } u && u.Version == version ? Results.File(u.Path, "application/zip") : Results.NotFound());

app.MapGet("/control/state", () => Results.Json(new
{
    UnspentCodes = Locked(codes, () => codes.Select(c => new { Code = c.Key, Kind = c.Value }).ToList()),
    Update = update,
    Devices = devices.Values.Select(d => d.Snapshot()).ToList(),
}, json));

app.MapPost("/control/probe", async (Guid service) =>
{
    var owner = devices.Values.FirstOrDefault(d => d.Link is not null && Locked(d, () => d.Published.ContainsKey(service)));
    if (owner?.Link is not { } link) return Results.NotFound($"No connected bridge announced service {service}.");
    var s = Locked(owner, () => owner.Published[service].Service);
    var probe = new ProbeTunnelTarget(Guid.NewGuid(), s.Host, s.Port, s.ServiceKey);
    var answer = probes[probe.RequestId] = new TaskCompletionSource<TunnelTargetProbed>(TaskCreationOptions.RunContinuationsAsynchronously);
    try
    {
        if (!await link.SendAsync(probe)) return Results.Problem("The bridge connection failed.", statusCode: 502);
        return Results.Json(await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)), json);
    }
    catch (TimeoutException) { return Results.Problem("No TunnelTargetProbed came back within 30 s.", statusCode: 504); }
    finally { probes.TryRemove(probe.RequestId, out _); }
});

app.MapPost("/control/update", async (string version, string path) =>
{
    if (!File.Exists(path)) return Results.NotFound($"No file {path}.");
    await using (var file = File.OpenRead(path))
        update = new AssignedUpdate(version, Path.GetFullPath(path), Convert.ToHexStringLower(await SHA256.HashDataAsync(file)));
    var told = new List<Guid>();
    foreach (var device in devices.Values)
        if (device.Link is { } link && await link.SendAsync(new UpdateAssigned(UpdateFor(link)!))) told.Add(device.Id);
    log.LogInformation("Assigned version {Version} (sha256 {Sha256}); told {Count} connected device(s).", update.Version, update.Sha256, told.Count);
    return Results.Json(new { update.Version, update.Sha256, Told = told }, json);
});

app.MapPost("/control/revoke", async (Guid bridge) =>
{
    if (!devices.TryGetValue(bridge, out var device)) return Results.NotFound($"No device {bridge}.");
    device.Revoked = true;
    lock (codes) Save();
    // Its tokens are refused from now on, so they are valid until now.
    var now = DateTimeOffset.UtcNow;
    var told = device.Link is { } link && await link.SendAsync(new AgentRevoked(device.Id, now, now));
    log.LogInformation("Revoked {Id}; told over its connection: {Told}.", device.Id, told);
    return Results.Json(new { Revoked = device.Id, Told = told }, json);
});

app.Run();

async Task RunLinkAsync(Link link)
{
    var device = link.Device;
    try
    {
        var first = Parse(device, await link.ReceiveAsync());
        if (first is null || !first.TryBindPayload(out var bound) || bound is not Hello hello || hello.AgentId != device.Id)
        {
            device.Note($"Refused a connection whose first message was not this device's Hello: {first?.Type ?? "unreadable"} {first?.Payload}");
            await link.CloseAsync(WebSocketCloseStatus.PolicyViolation, "The first message must be this device's Hello.");
            return;
        }
        lock (device) device.Hellos.Add(hello);
        // A version the bridge reports as failed (rolled back) is not assigned again.
        if (hello.LastUpdateFailure is { } failed && update?.Version == failed.Version) update = null;
        Interlocked.Exchange(ref device.Link, link)?.Abort();
        log.LogInformation("{Id} connected from {Host}, version {Version}.", device.Id, hello.Hostname, hello.AgentVersion);
        await link.SendAsync(new Ack(first.Id));
        await link.SendAsync(new Welcome(DateTimeOffset.UtcNow, heartbeatSeconds, 0, "0.0.0", Envelope.Version, UpdateFor(link)));

        while (await link.ReceiveAsync() is { } text)
        {
            if (link.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                device.Note("Closed the connection: its token expired and no ReAuth renewed it.");
                await link.CloseAsync(WebSocketCloseStatus.PolicyViolation, "The presented token expired.");
                return;
            }
            if (Parse(device, text) is not { } envelope) continue;
            lock (device) device.Received[envelope.Type] = device.Received.GetValueOrDefault(envelope.Type) + 1;
            if (envelope.Type != "Ack") await link.SendAsync(new Ack(envelope.Id));
            if (!envelope.TryBindPayload(out var message))
            {
                device.Note($"Could not read {envelope.Type} {envelope.Id}: {envelope.Payload}");
                continue;
            }
            switch (message)
            {
                case ReAuth reAuth when Valid(reAuth.Jwt) is { } renewed && renewed.Device == device:
                    link.ExpiresAt = renewed.ExpiresAt;
                    break;
                case ReAuth:
                    device.Note("Closed the connection: ReAuth presented a token not issued to this device.");
                    await link.CloseAsync(WebSocketCloseStatus.PolicyViolation, "ReAuth presented a token not issued to this device.");
                    return;
                case BridgeServicesReported reported:
                    await link.SendAsync(new BridgeServicesAssigned(Assign(device, reported.Services)));
                    break;
                case TunnelTargetProbed probed:
                    if (probes.TryGetValue(probed.RequestId, out var waiter)) waiter.TrySetResult(probed);
                    break;
                case UpdateProgress progress:
                    lock (device) device.Progress.Add(progress);
                    log.LogInformation("{Id} update {Version}: {Stage} {Message}", device.Id, progress.Version, progress.Stage, progress.Message);
                    break;
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
    {
        device.Note("The connection broke: " + ex.Message);
    }
    finally
    {
        if (Interlocked.CompareExchange(ref device.Link, null, link) == link) log.LogInformation("{Id} disconnected.", device.Id);
    }
}

// Approves every announced service and publishes each on a 127.0.0.1 port that stays its own while it is announced.
List<BridgeServiceAssignment> Assign(Device device, IReadOnlyList<BridgeService> services)
{
    lock (device)
    {
        foreach (var gone in device.Published.Keys.Except(services.Select(s => s.ServiceKey)).ToList())
        {
            device.Published[gone].Listener.Stop();
            device.Published.Remove(gone);
        }
        var assigned = new List<BridgeServiceAssignment>();
        foreach (var service in services)
        {
            if (!device.Published.TryGetValue(service.ServiceKey, out var published))
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                published = device.Published[service.ServiceKey] = new Published(listener, Interlocked.Increment(ref nextTargetId));
                _ = AcceptAsync(device, published);
            }
            published.Service = service;
            assigned.Add(new BridgeServiceAssignment(service.ServiceKey, published.TargetId, TunnelApproval.Approved, ServerEnabled: true, published.Port));
        }
        device.Services = services;
        log.LogInformation("{Id} announced {Count} service(s): {Ports}.", device.Id, services.Count, string.Join(", ", services.Select(s => $"'{s.Name}' on 127.0.0.1:{device.Published[s.ServiceKey].Port}")));
        return assigned;
    }
}

async Task AcceptAsync(Device device, Published published)
{
    while (true)
    {
        TcpClient client;
        try { client = await published.Listener.AcceptTcpClientAsync(); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
        _ = TunnelAsync(device, published, client);
    }
}

// A client on a public port: OpenTunnel to the bridge, then its data socket at /tunnel/{id} is paired with the client.
async Task TunnelAsync(Device device, Published published, TcpClient client)
{
    var service = published.Service;
    var record = new TunnelRecord(Guid.NewGuid(), service.ServiceKey, published.Port, client.Client.RemoteEndPoint?.ToString());
    lock (device) device.Tunnels.Add(record);
    var pairing = pairings[record.Id] = new Pairing(device);
    try
    {
        if (device.Link is not { } link || !await link.SendAsync(new OpenTunnel(record.Id, published.TargetId, service.Host, service.Port, DateTimeOffset.UtcNow + TunnelProtocol.PairTimeout, service.ServiceKey)))
        {
            record.End = "No bridge connection to open it on.";
            return;
        }
        log.LogInformation("Tunnel {Session}: {Client} on port {Port} for '{Service}', OpenTunnel sent.", record.Id, record.Client, published.Port, service.Name);
        var socket = await pairing.Socket.Task.WaitAsync(TunnelProtocol.PairTimeout);
        await RelayAsync(device, record, client, socket);
    }
    catch (Exception ex)
    {
        record.End ??= ex is TimeoutException ? "The bridge did not open the data socket in time." : ex.Message;
    }
    finally
    {
        client.Dispose();
        pairing.Done.TrySetResult();
        pairings.TryRemove(record.Id, out _);
        log.LogInformation("Tunnel {Session} ended: {End} close {Status} {Description}; {ToBridge} bytes to the bridge, {ToClient} to the client.", record.Id, record.End, record.CloseStatus, record.CloseDescription, record.BytesToBridge, record.BytesToClient);
    }
}

async Task RelayAsync(Device device, TunnelRecord record, TcpClient client, WebSocket socket)
{
    var stream = client.GetStream();
    var fromBridge = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        while (true)
        {
            var read = await socket.ReceiveAsync(buffer, default);
            if (read.MessageType == WebSocketMessageType.Close) return;
            await stream.WriteAsync(buffer.AsMemory(0, read.Count));
            record.BytesToClient += read.Count;
        }
    });
    var fromClient = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, default);
            record.BytesToBridge += read;
        }
    });
    if (await Task.WhenAny(fromBridge, fromClient) == fromClient)
    {
        // The client left: CloseTunnel tells the bridge, and the bridge ends its side of the data socket.
        record.End = "The client left; CloseTunnel sent.";
        if (device.Link is not { } link || !await link.SendAsync(new CloseTunnel(record.Id, TunnelCloseReason.ClientClosed)))
            record.End = "The client left; no bridge connection to send CloseTunnel on.";
        await Task.WhenAny(fromBridge, Task.Delay(TimeSpan.FromSeconds(10)));
    }
    else
    {
        record.End = fromBridge.IsCompletedSuccessfully ? "The bridge closed the data socket." : "The relay broke: " + fromBridge.Exception?.GetBaseException().Message;
        client.Client.Close();
        await Task.WhenAny(fromClient);
    }
    record.CloseStatus = (int?)socket.CloseStatus;
    record.CloseDescription = socket.CloseStatusDescription;
    using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    if (socket.State == WebSocketState.CloseReceived)
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, grace.Token);
    else
        socket.Abort();
}

AgentUpdate? UpdateFor(Link link) =>
    update is { } u ? new AgentUpdate(u.Version, $"{link.Origin}/updates/{Uri.EscapeDataString(u.Version)}", u.Sha256) : null;

Grant? Authenticate(HttpContext http) =>
    http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        ? Valid(header["Bearer ".Length..].Trim())
        : null;

Grant? Valid(string token) =>
    grants.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTimeOffset.UtcNow && !grant.Device.Revoked ? grant : null;

RawEnvelope? Parse(Device device, string? text)
{
    if (text is null) return null;
    try { return JsonSerializer.Deserialize<RawEnvelope>(text, json); }
    catch (JsonException ex) { device.Note("A malformed frame: " + ex.Message); return null; }
}

async Task<T?> ReadAsync<T>(HttpContext http) where T : class
{
    try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, json); }
    catch (JsonException) { return null; }
}

IResult Refuse(string error) => Results.Json(new AgentIdentityError(error), json, statusCode: 401);

void Save()
{
    if (statePath is null) return;
    var state = new Saved(spent, devices.Values.Select(d => new SavedDevice(d.Id, d.Secret, d.Hostname, d.Kind, d.Revoked)).ToList(),
        grants.Select(g => new SavedToken(g.Key, g.Value.Device.Id, g.Value.ExpiresAt)).ToList());
    File.WriteAllText(statePath + ".tmp", NowContractsJson.Serialize(state));
    File.Move(statePath + ".tmp", statePath, overwrite: true);
}

static T Locked<T>(object gate, Func<T> read) { lock (gate) return read(); }
static string RandomHex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
static string[] Split(string? list) => (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

sealed class Device(Guid id, string secret, string hostname, DeviceKind kind)
{
    public Guid Id => id;
    public string Secret => secret;
    public string Hostname => hostname;
    public DeviceKind Kind => kind;
    public volatile bool Revoked;
    public Link? Link;
    public long Seq;
    public int Tokens;
    public IReadOnlyList<BridgeService> Services = [];
    public readonly Dictionary<Guid, Published> Published = [];
    public readonly List<Hello> Hellos = [];
    public readonly Dictionary<string, int> Received = [];
    public readonly List<UpdateProgress> Progress = [];
    public readonly List<TunnelRecord> Tunnels = [];
    public readonly List<string> Notes = [];

    public void Note(string text)
    {
        lock (this) Notes.Add($"{DateTimeOffset.UtcNow:O} {text}");
    }

    public object Snapshot()
    {
        lock (this)
            return new
            {
                Id, Kind, Hostname, Revoked, Connected = Link is not null, TokensIssued = Tokens,
                Received = new Dictionary<string, int>(Received), Hellos = Hellos.ToList(),
                Services = Services.Select(s => new { s.ServiceKey, s.Name, s.Host, s.Port, s.Enabled, Published[s.ServiceKey].TargetId, PublicPort = Published[s.ServiceKey].Port }).ToList(),
                UpdateProgress = Progress.ToList(), Tunnels = Tunnels.ToList(), Notes = Notes.ToList(),
            };
    }
}

// One /agent connection; every message to the device goes through it, one at a time.
sealed class Link(Device device, WebSocket socket, string origin)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public Device Device => device;
    public string Origin => origin;
    public DateTimeOffset ExpiresAt { get; set; }

    public async Task<bool> SendAsync<T>(T payload) where T : IMessage
    {
        var envelope = RawEnvelope.From(Envelope.Create(payload, Interlocked.Increment(ref device.Seq), null, DateTimeOffset.UtcNow));
        await _send.WaitAsync();
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, NowContractsJson.Options), WebSocketMessageType.Text, true, default);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            return false;
        }
        finally { _send.Release(); }
    }

    /// <summary>The next text message, or null once the device closed the connection.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var read = await socket.ReceiveAsync(buffer, default);
            if (read.MessageType == WebSocketMessageType.Close)
            {
                await CloseAsync(WebSocketCloseStatus.NormalClosure, null);
                return null;
            }
            message.Write(buffer, 0, read.Count);
            if (read.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string? description)
    {
        await _send.WaitAsync();
        try { await socket.CloseOutputAsync(status, description, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { _send.Release(); }
    }

    public void Abort() => socket.Abort();
}

sealed class Published(TcpListener listener, long targetId)
{
    public TcpListener Listener => listener;
    public long TargetId => targetId;
    public int Port { get; } = ((IPEndPoint)listener.LocalEndpoint).Port;
    public BridgeService Service { get; set; } = null!;
}

sealed record Pairing(Device Device)
{
    public TaskCompletionSource<WebSocket> Socket { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

sealed record TunnelRecord(Guid Id, Guid ServiceKey, int PublicPort, string? Client)
{
    public long BytesToBridge { get; set; }
    public long BytesToClient { get; set; }
    public string? End { get; set; }
    public int? CloseStatus { get; set; }
    public string? CloseDescription { get; set; }
}

sealed record Grant(Device Device, DateTimeOffset ExpiresAt);
sealed record AssignedUpdate(string Version, string Path, string Sha256);
sealed record SavedDevice(Guid Id, string Secret, string Hostname, DeviceKind Kind, bool Revoked);
sealed record SavedToken(string Token, Guid Device, DateTimeOffset ExpiresAt);
sealed record Saved(List<string> Spent, List<SavedDevice> Devices, List<SavedToken>? Tokens);
