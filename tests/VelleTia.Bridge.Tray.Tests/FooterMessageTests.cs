/*
 * Tests how the footer picks its one line. A connection error beats everything. After that, the
 * newest of a reported outcome, an action refusal and a configuration error wins. A refusal or
 * configuration error that comes back unchanged on a later refresh does not take the lead again.
 */
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray.Tests;

public class FooterMessageTests
{
    private static readonly DateTimeOffset At = new(2025, 1, 2, 3, 4, 0, TimeSpan.Zero);

    [Fact]
    public void A_connection_error_outranks_everything_until_it_clears()
    {
        var footer = new FooterMessage();
        footer.Report(new OperationOutcome(true, "Added 'db'."));
        // Observe takes the connection error first and the configuration error second; with both
        // set, the connection error shows even though a report came earlier.
        footer.Observe("Service not running", "bad file");

        Assert.Equal(new FooterLine("Service not running", true), footer.Current);

        footer.Observe(null, "bad file");
        Assert.Equal(new FooterLine("bad file", true), footer.Current);
    }

    [Fact]
    public void The_most_recent_of_action_refusal_and_configuration_wins_and_repeats_do_not_re_rank()
    {
        var footer = new FooterMessage();
        footer.Observe(null, "bad file");
        footer.ObserveRefusal(At, "tunnel refused");
        // Only the end of the line is checked, the refusal text after the dash.
        Assert.EndsWith("– tunnel refused", footer.Current!.Text);

        footer.Report(new OperationOutcome(false, "Removed nothing."));
        // The same refusal and the same configuration error seen again on the next refresh stay behind.
        footer.ObserveRefusal(At, "tunnel refused");
        // The refusal is the same time and text, and the configuration text is the same too, so
        // neither replaces the newer reported outcome.
        footer.Observe(null, "bad file");
        Assert.Equal(new FooterLine("Removed nothing.", true), footer.Current);

        // A new time with new text counts as a new refusal and takes the line back.
        footer.ObserveRefusal(At.AddMinutes(1), "tunnel refused again");
        Assert.EndsWith("– tunnel refused again", footer.Current!.Text);
        footer.Observe(null, "worse file");
        Assert.Equal(new FooterLine("worse file", true), footer.Current);
    }

    [Fact]
    public void A_refusal_without_text_waits_for_its_text()
    {
        var footer = new FooterMessage();
        footer.ObserveRefusal(At, null);
        // A refusal with no text leaves the footer empty; the same time seen later with text then
        // shows.
        Assert.Null(footer.Current);

        footer.ObserveRefusal(At, "tunnel refused");
        Assert.EndsWith("– tunnel refused", footer.Current!.Text);
    }
}
