/*
 * Tests that an elevated action survives the trip through the command line built for the elevated
 * tray process, and that parsing refuses unknown names and edit or remove without a service. Each
 * case builds the action, the start info and the parsed arguments, then compares whole records.
 */
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tray.Tests;

public class ElevatedActionTests
{
    private static readonly Guid Key = Guid.Parse("5b1f0c3e-2d1a-4c9e-9a51-0c1e2b3d4f50");

    [Theory]
    [InlineData("Add")]
    [InlineData("Edit")]
    [InlineData("Remove")]
    [InlineData("Enroll")]
    public void The_elevated_window_reads_back_the_action_it_was_started_for(string name)
    {
        var kind = (ElevatedActionKind)Enum.Parse(typeof(ElevatedActionKind), name);
        // Edit and Remove get the service key and Enroll gets a server URL, while every other
        // field stays null, so each case builds the smallest action its kind accepts.
        var action = new ElevatedAction(kind,
            kind is ElevatedActionKind.Edit or ElevatedActionKind.Remove ? Key : null,
            kind is ElevatedActionKind.Enroll ? "http://127.0.0.1:5080" : null);
        var tray = new TrayArguments(IpcEndpoint.Resolve("/tmp/bridge-test/bridge.sock"));

        var start = Elevation.StartInfo("/opt/SyvoVo.Tray.exe", tray, action);

        // Splitting on single spaces works only because no argument here contains one; the parsed
        // arguments must equal the originals with Configure switched on and the action attached.
        Assert.Equal(tray with { Configure = true, Action = action }, TrayArguments.Parse(start.Arguments.Split(' ')));
    }

    [Theory]
    [InlineData(null, null, null)]
    [InlineData("delete", null, null)]
    [InlineData("edit", null, null)]
    public void Unknown_names_and_edit_or_remove_without_a_service_are_refused(string? name, string? service, string? server)
    {
        Assert.Null(ElevatedAction.Parse(name, service, server));
    }

    [Fact]
    public void Only_enroll_keeps_a_server_and_a_blank_one_is_left_out()
    {
        Assert.Equal(new ElevatedAction(ElevatedActionKind.Add), ElevatedAction.Parse("add", null, "http://127.0.0.1:5080"));
        // A server made only of spaces is dropped, so just the flag and the action name are left.
        Assert.Equal(["--action", "enroll"], new ElevatedAction(ElevatedActionKind.Enroll, ServerUrl: "  ").ToArguments());
    }
}
