/*
 * Checks the launcher's rules against real temporary install trees and a real child process.
 * Arguments decide whether a call is forwarded as a command, and forwarded commands resolve their
 * executable from the marker's version, then its history, then the baseline. The tracker must stop
 * reporting a bridge that exited or was disposed, and the legacy migrator must clear old markers
 * and slot directories. Each file-based case builds and deletes its own temp tree.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTia.Bridge.Launcher;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Updating;

namespace VelleTia.Launcher.Tests;

/// <summary>The rules the launcher's jobs rest on.</summary>
public sealed class LauncherRulesTests
{
    /// <summary>
    /// Both console spellings supervise, so the flag is matched regardless of case; any other
    /// argument, even beside it, makes the call forwarded.
    /// </summary>
    [Theory]
    [InlineData(new string[0], false)]
    [InlineData(new[] { "--console" }, false)]
    [InlineData(new[] { "--CONSOLE" }, false)]
    [InlineData(new[] { "status" }, true)]
    [InlineData(new[] { "--console", "status" }, true)]
    public void Only_no_arguments_or_a_lone_console_supervise_anything_else_is_forwarded(string[] args, bool forwarded) =>
        Assert.Equal(forwarded, CommandForwarder.IsCommand(args));

    [Theory]
    [InlineData("2.0.0", "2.0.0", "app/versions/2.0.0")]
    [InlineData("3.0.0", "2.0.0", "app/versions/2.0.0")] // the marker's version is gone: its history
    [InlineData("3.0.0", "../baseline", "baseline")] // a name that is no version is never a path
    [InlineData(null, null, "baseline")]
    public void Commands_run_the_markers_version_then_its_history_then_the_baseline(string? version, string? history, string expected)
    {
        var root = Directory.CreateTempSubdirectory("launcher-rules").FullName;
        try
        {
            var layout = AgentInstallLayout.At(EdgeProduct.Bridge, root);
            // Only version 2.0.0 and the baseline get program files, so the 3.0.0 case shows that
            // a marker version with no program on disk is skipped.
            foreach (var program in new[] { layout.AgentExecutable("2.0.0"), layout.BaselineExecutable })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(program)!);
                File.WriteAllText(program, "");
            }

            // With no version no marker is written at all, which is the case that must fall back
            // to the baseline.
            if (version is not null)
                File.WriteAllText(layout.MarkerFile, $$"""{ "version": "{{version}}", "state": "Stable", "history": ["{{history}}"] }""");

            // Expected paths end in the bridge's program name under the chosen folder, e.g.
            // root/app/versions/2.0.0/pelvotor-bridge.
            Assert.Equal(Path.Combine(root, expected, "pelvotor-bridge"), new CommandForwarder(layout).ResolveExecutable());
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task The_tracked_bridge_reads_as_none_once_it_exited_or_its_handle_was_disposed()
    {
        var tracker = new ChildProcessTracker(new ProcessAgentHost());
        // cat runs until its standard input closes, which is how the launcher asks the bridge to stop.
        var child = tracker.Start("/bin/cat", new Dictionary<string, string>());
        Assert.Same(child, tracker.Current);

        child.RequestStop();
        // Awaiting exit first keeps the null check from racing the process shutdown.
        await child.WaitForExitAsync();
        Assert.Null(tracker.Current);
        child.Dispose();
        Assert.Null(tracker.Current);
    }

    [Theory]
    [InlineData("""{ "slot": "current", "state": "Stable", "targetVersion": "0.9.0" }""", false, true)]
    [InlineData("""{ "version": "2.0.0", "state": "Stable", "history": ["2.0.0"] }""", true, true)]
    [InlineData("""{ "version": "2.0.0", "state": "Stable", "history": ["2.0.0"] }""", false, false)]
    public void A_legacy_marker_or_slot_is_discarded_and_only_a_recorded_rollback_carried_over(string marker, bool slot, bool legacy)
    {
        var root = Directory.CreateTempSubdirectory("launcher-rules").FullName;
        try
        {
            var layout = AgentInstallLayout.At(EdgeProduct.Bridge, root);
            layout.EnsureCreated();
            File.WriteAllText(layout.MarkerFile, marker);
            // The second case pairs a present-layout marker with a leftover legacy slot directory,
            // which alone makes the migrator report true.
            if (slot)
                Directory.CreateDirectory(layout.LegacyCurrent);
            var markers = new UpdateMarkerStore(layout, NullLogger<UpdateMarkerStore>.Instance);

            Assert.Equal(legacy, new LegacyLayoutMigrator(layout, markers, NullLogger<LegacyLayoutMigrator>.Instance).MigrateIfNeeded());

            var after = markers.Read();
            // Whatever the input, the marker ends Stable with no failed version.
            Assert.Equal((UpdateState.Stable, null), (after.State, after.FailedVersion));
            Assert.False(Directory.Exists(layout.LegacyCurrent));
            // A marker of the present layout is kept as it was, slot or not.
            Assert.Equal(marker.Contains("slot") ? null : "2.0.0", after.Version);
        }
        finally
        {
            // Runs even when an assertion fails, so no temp tree is left behind.
            Directory.Delete(root, recursive: true);
        }
    }
}
