/*
 * End-to-end tests of the launcher's jobs. Each test copies the built launcher into a temporary
 * install root, with the built bridge as baseline 1.0.0, and drives it by command line and POSIX
 * signals. It then reads the launcher's output, the bridge logs, /proc and app/target.json. Update
 * jobs also run the separate server program and steer it through its control HTTP endpoints.
 * Bridge2 builds a 2.0.0 bridge zip once for the collection, Install owns one root and its
 * launcher process, and StandIn owns the server process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelleTia.Launcher.Tests;

/// <summary>The bridge's service runs on its default control socket, so the launcher's jobs run one at a time.</summary>
[CollectionDefinition(Install.Serial, DisableParallelization = true)]
public sealed class SerialCollection : ICollectionFixture<Bridge2>;

/// <summary>The bridge built as version 2.0.0 and zipped, once for all tests (its own obj and bin, in a temporary folder).</summary>
public sealed class Bridge2 : IDisposable
{
    /// <summary>
    /// Holds the build artifacts, the 2.0.0 output and its zip; the whole folder is deleted when
    /// the collection ends.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("launcher-tests").FullName;
    private string? _zip;

    /// <summary>
    /// Built on first use, so tests that never read Zip never run the build.
    /// </summary>
    public string Zip => _zip ??= Build();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Build()
    {
        var output = Path.Combine(_folder, "bridge-2.0.0");
        // A separate artifacts path keeps this build out of the project's own obj and bin, and the
        // Version property makes the result report 2.0.0.
        using var build = Process.Start("dotnet", ["build", Path.Combine(Install.Repository, "004_VelleTiaBridge", "VelleTia.Bridge.csproj"), "-c", Install.Configuration,
            "-p:Version=2.0.0", "--artifacts-path", Path.Combine(_folder, "artifacts"), "-o", output, "-v:q", "-nologo"]);
        build.WaitForExit();
        // A failed build fails the first test that asks for the zip.
        Assert.Equal(0, build.ExitCode);
        ZipFile.CreateFromDirectory(output, output + ".zip");
        return output + ".zip";
    }
}

/// <summary>
/// The launcher's jobs (issue 5), run as an operator runs them: the built launcher in a temporary install root with the
/// built bridge as its baseline (1.0.0), and for the online jobs the stand-in server.
/// </summary>
[Collection(Install.Serial)]
public sealed class LauncherJobsTests(Bridge2 bridge2)
{
    [Fact]
    public async Task Console_seeds_the_baseline_starts_the_bridge_restarts_it_and_stops_it_by_closing_its_stdin()
    {
        using var install = new Install();
        install.Start();
        // The first start seeds versions/1.0.0 from the baseline folder.
        var first = await install.StartedAsync(1);
        Assert.True(File.Exists(install.Executable("1.0.0")));
        // /proc cmdline separates arguments with NUL, so this proves the bridge was started with
        // no arguments at all.
        Assert.Equal(install.Executable("1.0.0") + "\0", File.ReadAllText($"/proc/{first}/cmdline"));
        // The environment in /proc is NUL-separated entries of NAME=value.
        var environment = File.ReadAllText($"/proc/{first}/environ").Split('\0');
        Assert.Contains("VELLETIA_STOP_ON_STDIN=1", environment);
        Assert.Contains("VELLETIA_HEALTH_FILE=" + Path.Combine(install.Root, "app", "health.json"), environment);

        // SIGKILL of the bridge; the launcher must start a second one after the RestartDelay set
        // in bridge.ini.
        Assert.Equal(0, Install.kill(first, 9));
        var second = await install.StartedAsync(2);
        // Status must report the new process id, proving the restarted bridge serves commands.
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains($"running (pid {second},"), "the restarted bridge answers");

        // What Ctrl-C does: the host stops the same way on SIGINT and SIGTERM (a background run may ignore SIGINT).
        Assert.Equal(0, await install.StopAsync());
        // The bridge must have stopped because its standard input closed, not because the launcher
        // killed it.
        Assert.Contains("Standard input was closed; stopping.", install.BridgeLog());
        Assert.DoesNotContain("killing the process tree", install.Output);
    }

    [Fact]
    public async Task Commands_are_run_by_the_installed_bridge_and_its_exit_code_comes_back()
    {
        using var install = new Install();
        // The launcher is not started; each command runs through it to the installed bridge, and
        // that bridge's exit code is checked.
        var added = await install.RunAsync("services", "add", "--alias", "web", "--host", "127.0.0.1", "--port", "8080");
        var list = await install.RunAsync("services", "list");
        var unknown = await install.RunAsync("services", "remove", "nope");

        Assert.Equal(0, added.Code);
        Assert.Matches(@"web\s+127\.0\.0\.1\s+8080", list.Output);
        // A missing alias exits with 1, and the error names the configuration path.
        Assert.Equal((1, $"No service 'nope' in {install.Config}."), (unknown.Code, unknown.Error.Trim()));
    }

    [Fact]
    public async Task SIGHUP_reaches_the_bridge_which_reloads_its_configuration_and_keeps_running()
    {
        using var install = new Install();
        // A linked bridge.json: an edit of its target is not seen by the watcher, SIGHUP is how it reaches the bridge.
        var target = Path.Combine(install.Data, "managed.json");
        // bridge.json is made a symbolic link to this file.
        File.WriteAllText(target, """{ "auto_update": true }""");
        File.CreateSymbolicLink(install.Config, target);
        install.Start();
        var bridge = await install.StartedAsync(1);
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Auto-update:  on"), "the bridge answers");

        File.WriteAllText(target, """{ "auto_update": false }""");
        // Signal 1 is SIGHUP, sent to the launcher, which passes it on to the bridge.
        Assert.Equal(0, Install.kill(install.LauncherId, 1));

        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Auto-update:  off"), "the bridge reloaded bridge.json");
        Assert.Contains($"SIGHUP received; passed on to the PelvoTor Bridge (process {bridge})", install.Output);
        // Signal 0 only checks that the bridge process still exists.
        Assert.Equal(0, Install.kill(bridge, 0));
        Assert.Equal(0, await install.StopAsync());
    }

    [Fact]
    public async Task At_start_the_products_old_log_files_and_leftover_downloads_are_removed_and_newer_logs_kept()
    {
        using var install = new Install();
        var logs = Directory.CreateDirectory(Path.Combine(install.Data, "logs")).FullName;
        // Writes a log file and backdates its write time by the given number of days.
        string Log(string name, int daysOld)
        {
            var path = Path.Combine(logs, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        // Bridge and launcher logs 40 and 31 days old go. A bridge log 29 days old stays, and so
        // does an agent log, which is not this product's.
        string[] old = [Log("bridge-20200101.log", 40), Log("launcher-20200101.log", 31)];
        string[] kept = [Log("bridge-20200102.log", 29), Log("agent-20200101.log", 40)];
        // A leftover download in the data folder's tmp directory, which must be gone after start.
        var download = Path.Combine(Directory.CreateDirectory(Path.Combine(install.Data, "tmp")).FullName, "pelvotor-bridge-2.0.0-abc.zip");
        File.WriteAllText(download, "x");
        install.Start();
        await install.StartedAsync(1);

        Assert.All(old, file => Assert.False(File.Exists(file)));
        Assert.False(File.Exists(download));
        Assert.All(kept, file => Assert.True(File.Exists(file)));
        Assert.Equal(0, await install.StopAsync());
    }

    [Fact]
    public async Task With_auto_update_on_an_assigned_version_is_downloaded_staged_started_and_promoted()
    {
        using var server = new StandIn();
        using var install = new Install();
        // Enrolls before starting, so the first bridge connects to the server.
        await install.EnrollAsync(server);
        install.Start();
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Connection:   connected"), "the bridge connects");

        // The server offers 2.0.0 from the built zip.
        await server.AssignAsync("2.0.0", bridge2.Zip);

        // target.json is polled until 2.0.0 is marked Stable.
        await install.UntilAsync(() => Task.FromResult(install.Marker() == ("2.0.0", "Stable")), "2.0.0 is promoted");
        // The launcher first started 2.0.0 in its Pending state.
        Assert.Contains("(Pending) as process", install.Output);
        Assert.Contains("Service:      running (pid", (await install.RunAsync("status")).Output);
        Assert.Contains("version 2.0.0", (await install.RunAsync("status")).Output);
        // The server must hear exactly these progress stages in this order.
        Assert.Equal(["downloading", "verified", "restarting"], (await server.ProgressAsync()).Select(p => p.Stage));
        Assert.Equal(0, await install.StopAsync());
    }

    [Fact]
    public async Task With_auto_update_off_the_version_waits_for_update_and_turning_auto_update_on_installs_a_waiting_one()
    {
        using var server = new StandIn();
        using var install = new Install();
        await install.EnrollAsync(server);
        // Auto-update is turned off in bridge.json before the launcher starts.
        install.SetAutoUpdate(false);
        install.Start();
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Connection:   connected"), "the bridge connects");

        await server.AssignAsync("2.0.0", bridge2.Zip);
        await install.UntilAsync(async () => (await server.ProgressAsync()).LastOrDefault()?.Stage == "awaiting_approval", "the server hears awaiting_approval");
        var check = await install.RunAsync("update", "--check");
        Assert.Contains("Update:       Version 2.0.0 is available.", check.Output);
        Assert.Contains("Run 'update'", check.Output);
        Assert.Contains("Version 2.0.0 is available.", (await install.RunAsync("status")).Output);
        // While the update waits, the marker still shows 1.0.0 as Stable.
        Assert.Equal(("1.0.0", "Stable"), install.Marker());

        // The update command installs the waiting version.
        Assert.Equal(0, (await install.RunAsync("update")).Code);
        await install.UntilAsync(() => Task.FromResult(install.Marker() == ("2.0.0", "Stable")), "2.0.0 is promoted");

        // The same build, assigned under another version name, waits until auto-update is turned on.
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Connection:   connected"), "2.0.0 connects");
        // The 2.0.0 build is offered under the name 3.0.0 and is promoted under that name.
        await server.AssignAsync("3.0.0", bridge2.Zip);
        await install.UntilAsync(async () => (await server.ProgressAsync()).LastOrDefault() is { Version: "3.0.0", Stage: "awaiting_approval" }, "3.0.0 waits");
        // Only bridge.json is rewritten, and no command is run; the running bridge must notice the
        // edit and install the waiting version.
        install.SetAutoUpdate(true);
        await install.UntilAsync(() => Task.FromResult(install.Marker() == ("3.0.0", "Stable")), "3.0.0 is promoted");
        Assert.Equal(0, await install.StopAsync());
    }

    [Fact]
    public async Task A_version_that_never_connects_is_rolled_back_and_reported_and_a_wrong_sha256_is_refused()
    {
        using var server = new StandIn();
        // A four-second health deadline lets the silent version fail quickly.
        using var install = new Install(healthDeadline: "00:00:04");
        await install.EnrollAsync(server);
        install.Start();
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Connection:   connected"), "the bridge connects");

        // A version whose program runs but never connects: it only waits for its standard input to close.
        var silent = Install.Zip(Path.Combine(install.Root, "silent.zip"), "#!/bin/sh\nexec cat > /dev/null\n");
        // The zip holds a shell script in the bridge's place.
        await server.AssignAsync("2.0.0", silent);
        // The failure reaches the server in a later Hello, not as progress.
        await install.UntilAsync(async () => (await server.HellosAsync()).Any(h => h.LastUpdateFailure?.Version == "2.0.0"), "the next Hello reports the failure");
        Assert.Contains("Version 2.0.0 did not connect within 00:00:04.", (await server.HellosAsync()).First(h => h.LastUpdateFailure is not null).LastUpdateFailure!.Reason);
        Assert.Contains("Rolling back to version 1.0.0", install.Output);
        // The failed version's folder is removed after the rollback.
        Assert.False(Directory.Exists(Path.Combine(install.Root, "app", "versions", "2.0.0")));

        // The server announces the sha256 of the file it was given; the file then changes under it.
        install.SetAutoUpdate(false);
        // Waits until the bridge reports auto-update off, so the next version waits instead of
        // installing.
        await install.UntilAsync(async () => (await install.RunAsync("status")).Output.Contains("Auto-update:  off"), "auto-update is off");
        var swapped = Path.Combine(install.Root, "swapped.zip");
        // The server is handed the real zip, so it announces that zip's sha256.
        File.Copy(bridge2.Zip, swapped);
        await server.AssignAsync("3.0.0", swapped);
        // The file is then replaced with the silent zip, so the download no longer matches the
        // announced hash.
        File.Copy(silent, swapped, overwrite: true);
        await install.UntilAsync(async () => (await server.ProgressAsync()).LastOrDefault() is { Version: "3.0.0", Stage: "awaiting_approval" }, "3.0.0 waits");
        Assert.Equal(0, (await install.RunAsync("update")).Code);

        await install.UntilAsync(async () => (await server.ProgressAsync()).LastOrDefault() is { Version: "3.0.0", Stage: "failed" }, "the server hears failed");
        Assert.Contains("but the server announced", (await server.ProgressAsync()).Last().Message);
        // A version refused for its hash leaves no folder, and 1.0.0 stays Stable.
        Assert.False(Directory.Exists(Path.Combine(install.Root, "app", "versions", "3.0.0")));
        Assert.Equal(("1.0.0", "Stable"), install.Marker());
        Assert.Equal(0, await install.StopAsync());
    }

    [Fact]
    public async Task A_legacy_two_slot_layout_is_discarded_at_start_and_its_rollback_carried_over()
    {
        using var install = new Install();
        // Builds the old layout: current and next slot folders and a target.json in the old
        // format.
        Directory.CreateDirectory(Path.Combine(install.Root, "app", "current"));
        Directory.CreateDirectory(Path.Combine(install.Root, "app", "next"));
        File.WriteAllText(Path.Combine(install.Root, "app", "target.json"),
            """{ "slot": "next", "state": "RolledBack", "targetVersion": "0.9.0", "failureReason": "0.9.0 did not start." }""");
        install.Start();
        await install.StartedAsync(1);

        Assert.False(Directory.Exists(Path.Combine(install.Root, "app", "current")));
        Assert.False(Directory.Exists(Path.Combine(install.Root, "app", "next")));
        // The bridge now runs the baseline 1.0.0, and the old file's RolledBack state carries
        // over.
        Assert.Equal(("1.0.0", "RolledBack"), install.Marker());
        // The old targetVersion carries over as failedVersion.
        Assert.Contains("\"failedVersion\": \"0.9.0\"", File.ReadAllText(Path.Combine(install.Root, "app", "target.json")));
        Assert.Equal(0, await install.StopAsync());
    }
}

/// <summary>A temporary install root (the built launcher, the built bridge as baseline 1.0.0) and its data folder.</summary>
internal sealed class Install : IDisposable
{
    /// <summary>
    /// The collection name shared by the collection definition and the test class.
    /// </summary>
    public const string Serial = "launcher";

    /// <summary>Debug or Release, as this test assembly was built; the other projects' outputs are found beside the same name.</summary>
    public static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
    /// <summary>
    /// Five levels up from the test output folder, bin/&lt;Configuration&gt;/net10.0 inside the
    /// test project under tests, is taken as the repository root.
    /// </summary>
    public static readonly string Repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// Lines from the launcher's output and error streams; the events arrive on other threads, so
    /// every use locks the list.
    /// </summary>
    private readonly List<string> _output = [];
    private Process? _launcher;

    /// <summary>
    /// Root is set by its initializer before this body runs. The launcher's build is copied into
    /// it, the bridge's build into baseline marked 1.0.0, and a bridge.ini with short delays is
    /// written so tests run quickly.
    /// </summary>
    public Install(string healthDeadline = "00:01:00")
    {
        Copy(Path.Combine(Repository, "002_VelleTiaBridgeLauncher", "bin", Configuration, "net10.0"), Root);
        Copy(Path.Combine(Repository, "004_VelleTiaBridge", "bin", Configuration, "net10.0"), Path.Combine(Root, "baseline"));
        File.WriteAllText(Path.Combine(Root, "baseline", "version.txt"), "1.0.0\n");
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "bridge.ini"),
            $"[Launcher]\nHealthDeadline={healthDeadline}\nRestartDelay=00:00:00.5\nStopGracePeriod=00:00:10\nHealthPollInterval=00:00:00.2\n");
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("launcher").FullName;

    public string Data => Path.Combine(Root, "data");

    public string Config => Path.Combine(Data, "bridge.json");

    public int LauncherId => _launcher!.Id;

    public string Output
    {
        get { lock (_output) return string.Join('\n', _output); }
    }

    /// <summary>
    /// Each installed version has its own folder under app/versions, holding the pelvotor-bridge
    /// program.
    /// </summary>
    public string Executable(string version) => Path.Combine(Root, "app", "versions", version, "pelvotor-bridge");

    /// <summary>
    /// Joins every bridge log in the data folder, so a message is found whichever day's file holds
    /// it.
    /// </summary>
    public string BridgeLog() => string.Concat(Directory.GetFiles(Path.Combine(Data, "logs"), "bridge-*.log").Select(File.ReadAllText));

    /// <summary>The version and state in app/target.json.</summary>
    public (string?, string?) Marker()
    {
        // While the file is missing or half written, the result is two nulls, so callers that poll
        // just keep trying.
        try
        {
            using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "app", "target.json")));
            return (marker.RootElement.GetProperty("version").GetString(), marker.RootElement.GetProperty("state").GetString());
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Rewrites only the auto_update value with a regular expression and keeps the rest of the
    /// file; without that key the text is left as it was.
    /// </summary>
    public void SetAutoUpdate(bool on) =>
        File.WriteAllText(Config, Regex.Replace(File.ReadAllText(Config), @"""auto_update"":\s*\w+", $"\"auto_update\": {(on ? "true" : "false")}"));

    public async Task EnrollAsync(StandIn server) =>
        Assert.Equal(0, (await RunAsync("enroll", "--server", server.Url, "--code", StandIn.Code)).Code);

    /// <summary><c>VelleTia.Bridge.Launcher --console</c>, as a terminal runs it.</summary>
    public void Start()
    {
        // Info has already redirected standard input, so the launcher's stdin is a pipe held by
        // the test.
        var start = Info("--console");
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        _launcher = Process.Start(start)!;
        // A null line, which marks the end of the stream, is stored as an empty one.
        _launcher.OutputDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
        _launcher.ErrorDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
        _launcher.BeginOutputReadLine();
        _launcher.BeginErrorReadLine();
    }

    /// <summary>The process id of the <paramref name="count"/>th bridge the launcher started.</summary>
    public async Task<int> StartedAsync(int count)
    {
        MatchCollection? started = null;
        // Counts "Started agent version" lines and keeps the matches; for count 2 the second
        // match's process id is returned.
        await UntilAsync(() => Task.FromResult((started = Regex.Matches(Output, @"Started agent version \S+ \(\w+\) as process (\d+)")).Count >= count),
            $"bridge {count} starts");
        // The matches are indexed from zero, so the count-th start is at count - 1.
        return int.Parse(started![count - 1].Groups[1].Value);
    }

    /// <summary>Stops the launcher as the service manager (or Ctrl-C) does, and returns its exit code.</summary>
    public async Task<int> StopAsync()
    {
        // Signal 15 is SIGTERM.
        Assert.Equal(0, kill(_launcher!.Id, 15));
        // Waits at most 30 seconds; past that, WaitAsync throws a TimeoutException.
        await _launcher.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return _launcher.ExitCode;
    }

    /// <summary>A command line through the launcher, which hands it to the installed bridge.</summary>
    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] arguments)
    {
        var start = Info(arguments);
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Both streams are read before waiting, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A command that runs longer than 60 seconds fails the test with a TimeoutException.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (process.ExitCode, await output, await error);
    }

    public async Task UntilAsync(Func<Task<bool>> condition, string what)
    {
        // Checks every 200 ms for up to 60 seconds, and a timeout fails with the launcher's output
        // attached.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting until {what}. Launcher output:\n{Output}");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Makes a zip with one entry named pelvotor-bridge holding the given program text.
    /// </summary>
    public static string Zip(string path, string program)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("pelvotor-bridge").Open()))
            writer.Write(program);
        return path;
    }

    /// <summary>
    /// The POSIX kill call, which returns 0 on success; tests use it to send signals by number.
    /// </summary>
    [DllImport("libc")]
    public static extern int kill(int pid, int signal);

    public void Dispose()
    {
        // A launcher still running is killed with its whole process tree before the root is
        // deleted.
        if (_launcher is not null)
        {
            if (!_launcher.HasExited)
                _launcher.Kill(entireProcessTree: true);
            _launcher.WaitForExit();
            _launcher.Dispose();
        }

        Directory.Delete(Root, recursive: true);
    }

    private ProcessStartInfo Info(params string[] arguments)
    {
        // Every launcher run gets a redirected standard input.
        var start = new ProcessStartInfo(Path.Combine(Root, "VelleTia.Bridge.Launcher"), arguments) { RedirectStandardInput = true };
        start.Environment["PELVOTOR_BRIDGE_DATA"] = Data;
        start.Environment["PELVOTOR_BRIDGE_CONFIG"] = Config;
        // Any VELLETIA_STOP_ON_STDIN in the test's own environment is removed, so the value the
        // bridge sees is set by the launcher.
        start.Environment.Remove("VELLETIA_STOP_ON_STDIN");
        return start;
    }

    private static void Copy(string from, string to)
    {
        // Mirrors the whole tree under the target; File.Copy throws if a file already exists
        // there.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }
}

/// <summary>The stand-in PelvoTor server from its build output, on a free loopback port.</summary>
internal sealed class StandIn : IDisposable
{
    /// <summary>
    /// The enrollment code the server is started with and EnrollAsync passes on.
    /// </summary>
    public const string Code = "CODE1";

    /// <summary>
    /// Reads the server's snake_case state JSON into the records below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http = new();
    private readonly Process _process;

    public StandIn()
    {
        // Port 0 makes the system pick a free loopback port, and the listener is released before
        // the server starts on it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        }

        var program = Path.Combine(Install.Repository, "stubs/PelvoTorServer/bin", Install.Configuration, "net10.0/PelvoTorServer");
        // The server's output is read and discarded, so it never blocks on a full pipe.
        _process = Process.Start(new ProcessStartInfo(program, ["--urls", Url, "--codes", Code]) { RedirectStandardOutput = true })!;
        _process.BeginOutputReadLine();
        _http.BaseAddress = new Uri(Url);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 100 ms for up to 30 seconds until the state endpoint answers with success.
        while (!Answers())
        {
            Assert.True(DateTime.UtcNow < deadline, "The stand-in server did not start.");
            Thread.Sleep(100);
        }
    }

    public string Url { get; }

    /// <summary>
    /// Passes the version and the escaped zip path as query values; any status other than success
    /// throws.
    /// </summary>
    public async Task AssignAsync(string version, string zip) =>
        (await _http.PostAsync($"/control/update?version={version}&path={Uri.EscapeDataString(zip)}", null)).EnsureSuccessStatusCode();

    /// <summary>
    /// Gives an empty list while no device is known.
    /// </summary>
    public async Task<List<Progress>> ProgressAsync() => (await DeviceAsync())?.UpdateProgress ?? [];

    public async Task<List<Hello>> HellosAsync() => (await DeviceAsync())?.Hellos ?? [];

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// SingleOrDefault gives null with no device and throws if more than one is enrolled.
    /// </summary>
    private async Task<Device?> DeviceAsync() =>
        JsonSerializer.Deserialize<State>(await _http.GetStringAsync("/control/state"), Json)!.Devices.SingleOrDefault();

    private bool Answers()
    {
        // A failed connection surfaces through Result as an AggregateException and counts as not
        // answering, as does a status other than success.
        try { return _http.GetAsync("/control/state").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    /// <summary>
    /// These records hold only the parts of the server state the tests read.
    /// </summary>
    internal sealed record State(List<Device> Devices);

    internal sealed record Device(List<Progress> UpdateProgress, List<Hello> Hellos);

    internal sealed record Progress(string Version, string Stage, string? Message);

    internal sealed record Hello(Failure? LastUpdateFailure);

    internal sealed record Failure(string Version, string Reason);
}
