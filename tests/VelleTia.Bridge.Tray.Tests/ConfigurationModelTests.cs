using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray.Tests;

// ConfigurationModel against the running bridge service (status, add/edit/remove/test, enroll, auto-update,
// update now through the real BridgeIpcClient) follows once the bridge service (004) is merged; until then
// these run the real client against an endpoint where nothing listens.
public class ConfigurationModelTests
{
    private static ConfigurationModel Model() => new(new BridgeIpcClient(
        IpcEndpoint.Resolve(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bridge.sock"))));

    [Fact]
    public async Task With_no_service_the_window_says_so_and_offers_nothing()
    {
        var model = Model();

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

        var outcome = await model.EnrollAsync("http://127.0.0.1:5080", " ");

        // A call would have failed with "Service not running: ...".
        Assert.Equal(new OperationOutcome(false, "Enter the PelvoTor server URL and the enrollment code."), outcome);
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
