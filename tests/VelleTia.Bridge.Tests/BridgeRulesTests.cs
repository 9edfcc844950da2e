/*
 * Checks the bridge's rules in-process, each test in its own BridgeFolder. It covers
 * BridgeConfigurationStore's checks on load and on save, edits sent over IPC to a running host
 * (which may rename a service but never move its destination), and the IPC server's error code for
 * each malformed request on one connection. It also covers the client's reaction to a connection
 * dropped mid-request, and StatusCommand reading status from the state file alone. The IPC tests
 * start a host with StartHostAsync and talk to it through the folder's Client.
 */
using System.Net.Sockets;
using System.Text.Json;
using VelleTia.Bridge.Cli;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.State;

namespace VelleTia.Bridge.Tests;

/// <summary>The rules the bridge's jobs rest on: bridge.json's checks, the destination lock, the IPC answers, status from files.</summary>
public sealed class BridgeRulesTests
{
    private const string Key = "00000000-0000-0000-0000-00000000000";

    /// <summary>
    /// Each case pairs an invalid bridge.json text with a fragment of the message it must produce.
    /// The fourth case shows that 'db' and 'DB ' are treated as one alias. The last case is
    /// truncated JSON.
    /// </summary>
    [Theory]
    [InlineData($$"""{ "services": [ { "service_key": "{{Key}}1", "name": "db", "host": "db01", "port": 0 } ] }""", "service 'db' has port 0; a port is 1 to 65535.")]
    [InlineData($$"""{ "services": [ { "service_key": "{{Key}}1", "name": "db", "host": " ", "port": 1 } ] }""", "service 'db' has no host.")]
    [InlineData($$"""{ "services": [ { "name": "db", "host": "db01", "port": 1 } ] }""", "service 'db' has no service_key.")]
    [InlineData($$"""{ "services": [ { "service_key": "{{Key}}1", "name": "db", "host": "a", "port": 1 }, { "service_key": "{{Key}}2", "name": "DB ", "host": "b", "port": 1 } ] }""", "the alias 'DB ' is used twice")]
    [InlineData($$"""{ "services": [ { "service_key": "{{Key}}1", "name": "a", "host": "a", "port": 1 }, { "service_key": "{{Key}}1", "name": "b", "host": "b", "port": 1 } ] }""", $"service_key {Key}1 is used twice.")]
    [InlineData("""{ "services": [ """, "is not valid JSON")]
    public void Store_refuses_a_file_or_a_change_that_breaks_a_rule(string text, string problem)
    {
        using var bridge = new BridgeFolder();
        File.WriteAllText(bridge.Config, text);

        // Load must throw BridgeConfigurationException, and the problem must appear somewhere in
        // its message.
        Assert.Contains(problem, Assert.Throws<BridgeConfigurationException>(() => new BridgeConfigurationStore(bridge.Config).Load()).Message);
        // Truncated JSON cannot be deserialized into a BridgeConfiguration, so that case ends
        // after the load check.
        if (problem.Contains("JSON"))
            return;
        // Deserializing with snake_case names builds the same invalid object directly, without the
        // store's checks, so Save can be tried on it.
        var configuration = JsonSerializer.Deserialize<BridgeConfiguration>(text, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        // Points at a path that does not exist yet, so a refused save can be shown to write
        // nothing.
        var other = new BridgeConfigurationStore(Path.Combine(bridge.Root, "other.json"));
        // Save must refuse with the same problem, now behind the sentence saying the configuration
        // was not saved.
        Assert.StartsWith("The configuration was not saved: " + problem, Assert.Throws<BridgeConfigurationException>(() => other.Save(configuration)).Message);
        Assert.False(File.Exists(other.Path));
    }

    /// <summary>
    /// The cases run as follows. Renaming to db2 succeeds even though the host is sent as 'DB01 '
    /// with the same port, so that host counts as unchanged. A new host, a new port, or a rename to
    /// the current name is BadRequest. An unknown alias is NotFound.
    /// </summary>
    [Theory]
    [InlineData("db", "DB01 ", 5432, "db2", null)]
    [InlineData("db", "db02", null, null, IpcErrorCodes.BadRequest)]
    [InlineData("db", null, 5433, null, IpcErrorCodes.BadRequest)]
    [InlineData("db", null, null, "db", IpcErrorCodes.BadRequest)]
    [InlineData("cache", null, null, "x", IpcErrorCodes.NotFound)]
    public async Task Edits_through_the_service_keep_the_destination(string service, string? host, int? port, string? name, string? code)
    {
        using var bridge = new BridgeFolder();
        var key = Guid.NewGuid();
        // One service, db at db01:5432, saved under a known key so that both the answer and the
        // stored file can be checked by key.
        new BridgeConfigurationStore(bridge.Config).Save(new BridgeConfiguration { Services = [new BridgeServiceEntry { ServiceKey = key, Name = "db", Host = "db01", Port = 5432 }] });
        // The file text is kept to prove that a refused edit leaves bridge.json unchanged,
        // character for character.
        var before = File.ReadAllText(bridge.Config);
        using var running = await bridge.StartHostAsync();

        var request = new EditServiceRequest { Service = service, Host = host, Port = port, Name = name };
        if (code is null)
        {
            // Only the success case has a null code, and its name is db2, so name! is not null
            // here. The answer keeps the stored host 'db01', not the 'DB01 ' from the request.
            Assert.Equal(new IpcService { ServiceKey = key, Name = name!, Host = "db01", Port = 5432, Enabled = true }, await bridge.Client.EditServiceAsync(request));
            // The rename reaches bridge.json, where the entry is found again by its key.
            Assert.Equal("db2", new BridgeConfigurationStore(bridge.Config).Load()!.Find(key)!.Name);
        }
        else
        {
            var refused = await Assert.ThrowsAsync<BridgeIpcException>(() => bridge.Client.EditServiceAsync(request));
            Assert.Equal(code, refused.Code);
            // Only edits that sent a host or a port get DestinationLock's message, built from the
            // stored destination. The rename-only and not-found refusals are checked by their code
            // alone.
            if (host is not null || port is not null)
                Assert.Equal(DestinationLock.Message("db", "db01", 5432), refused.Message);
            // No refused edit may touch the file.
            Assert.Equal(before, File.ReadAllText(bridge.Config));
        }

        await running.StopAsync();
    }

    [Fact]
    public async Task Server_answers_each_bad_request_with_its_code_on_the_same_connection()
    {
        using var bridge = new BridgeFolder();
        using var host = await bridge.StartHostAsync();
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(bridge.Control));
        using var stream = new NetworkStream(socket);

        // Reads one response frame from the shared stream and returns its error code, which is
        // null when the request succeeded.
        async Task<string?> Answer() => (await IpcFrames.ReadAsync<IpcResponse>(stream, default))!.Error?.Code;
        async Task<string?> Ask(int version, string operation, string? payload = null)
        {
            // A null payload sends the request with no payload at all. Otherwise the JSON text is
            // parsed into its root element.
            await IpcFrames.WriteAsync(stream, new IpcRequest(version, operation, payload is null ? null : JsonDocument.Parse(payload).RootElement), default);
            return await Answer();
        }

        // A version one above the protocol's own must be refused before the operation is looked
        // at.
        Assert.Equal(IpcErrorCodes.UnsupportedVersion, await Ask(IpcProtocol.Version + 1, IpcOperations.Status));
        Assert.Equal(IpcErrorCodes.UnknownOperation, await Ask(IpcProtocol.Version, "services.rename"));
        // TestService with no payload, and with a service field that is a number, are both
        // malformed requests.
        Assert.Equal(IpcErrorCodes.BadRequest, await Ask(IpcProtocol.Version, IpcOperations.TestService));
        Assert.Equal(IpcErrorCodes.BadRequest, await Ask(IpcProtocol.Version, IpcOperations.TestService, """{ "service": 3 }"""));
        // Writes a frame by hand: four header bytes, then a body that is a lone '{', which is not
        // valid JSON.
        await stream.WriteAsync(new byte[] { 0, 0, 0, 1, (byte)'{' });
        Assert.Equal(IpcErrorCodes.BadRequest, await Answer());
        // A plain Status still succeeds afterwards, so none of the bad requests above closed or
        // desynchronized the connection.
        Assert.Null(await Ask(IpcProtocol.Version, IpcOperations.Status));
        await host.StopAsync();
    }

    [Fact]
    public async Task A_service_that_drops_the_connection_mid_request_reads_as_not_running()
    {
        using var bridge = new BridgeFolder();
        // A bare socket listens on the control path in place of the service.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(bridge.Control));
        listener.Listen();
        // The status call starts before the connection is accepted, so it is already waiting when
        // the next line accepts and at once disposes the connection.
        var status = bridge.Client.GetStatusAsync();
        (await listener.AcceptAsync()).Dispose();

        // A connection closed with no answer must surface as BridgeServiceUnavailableException,
        // not as a protocol error.
        await Assert.ThrowsAsync<BridgeServiceUnavailableException>(() => status);
    }

    /// <summary>
    /// The cases run as follows. A written Connected state with no live process reads as Stopped,
    /// with a detail that says the service is not running and gives the last known state. A written
    /// Stopped state keeps its own detail. Connected from this test's own live process is shown as
    /// written.
    /// </summary>
    [Theory]
    [InlineData(BridgeConnectionState.Connected, false, IpcConnectionState.Stopped, "The PelvoTor Bridge service is not running. Last known state: connected since ")]
    [InlineData(BridgeConnectionState.Stopped, false, IpcConnectionState.Stopped, "as written")]
    [InlineData(BridgeConnectionState.Connected, true, IpcConnectionState.Connected, "as written")]
    public void Status_from_the_state_file_believes_a_live_state_only_from_a_live_process(
        BridgeConnectionState written, bool alive, IpcConnectionState shown, string detail)
    {
        using var bridge = new BridgeFolder();
        var paths = BridgePaths.Resolve(bridge.Config, bridge.Data, bridge.Control);
        // int.MaxValue serves as a process id that is not expected to belong to a running process,
        // while Environment.ProcessId is this test's own, certainly alive.
        new BridgeStateStore(paths.StateFile).Write(new BridgeState
        {
            Connection = written,
            Detail = "as written",
            Since = DateTimeOffset.UtcNow,
            ProcessId = alive ? Environment.ProcessId : int.MaxValue,
        });

        // FromFiles builds status from the files under the resolved paths without calling the
        // service. Both output writers are discarded.
        var status = StatusCommand.FromFiles(new CliContext(paths, TextWriter.Null, TextWriter.Null));

        // ServiceRunning follows the process check alone, and Connection is downgraded only when
        // that check fails.
        Assert.Equal((shown, alive), (status.Connection, status.ServiceRunning));
        Assert.StartsWith(detail, status.Detail);
    }
}
