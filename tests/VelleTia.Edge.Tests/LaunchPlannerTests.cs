/*
 * Tests the launch planner for a pending update. The pending version starts with health watching
 * and one counted attempt, and is promoted to Stable once healthy. It rolls back to the previous
 * version when attempts run out, when it is not installed, or when it turns unhealthy.
 */
using VelleTia.Edge.Updating;

namespace VelleTia.Edge.Tests;

public class LaunchPlannerTests
{
    /// <summary>
    /// 2.0.0 is pending over 1.0.0, and both are in the history.
    /// </summary>
    private static readonly UpdateMarker Pending = new("2.0.0", UpdateState.Pending, "1.0.0", History: ["2.0.0", "1.0.0"]);

    [Fact]
    public void PendingVersionIsWatchedThenPromotedWhenHealthy()
    {
        var planner = new LaunchPlanner();

        var plan = planner.PlanStart(Pending, new HashSet<string> { "1.0.0", "2.0.0" });
        // OnHealthy is given the marker the plan returned, so the counted attempt is part of what
        // gets promoted.
        var healthy = planner.OnHealthy(plan.Marker, "2.0.0");

        Assert.Equal(("2.0.0", true, 1), (plan.Version, plan.WatchForHealth, plan.Marker.Attempts));
        Assert.Equal(new UpdateMarker("2.0.0", UpdateState.Stable, "1.0.0", History: ["2.0.0", "1.0.0"]), healthy);
    }

    /// <summary>
    /// At MaxPendingAttempts even an installed version rolls back, and with no attempts used a
    /// version missing from the installed set does.
    /// </summary>
    [Theory]
    [InlineData(LaunchPlanner.MaxPendingAttempts, true)]
    [InlineData(0, false)]
    public void PendingVersionRollsBackWhenOutOfAttemptsOrNotInstalled(int attempts, bool installed)
    {
        var versions = installed ? new HashSet<string> { "1.0.0", "2.0.0" } : new HashSet<string> { "1.0.0" };

        var plan = new LaunchPlanner().PlanStart(Pending with { Attempts = attempts }, versions);

        Assert.Equal(("1.0.0", false), (plan.Version, plan.WatchForHealth));
        // Rolling back records the failed version, clears the attempts and removes the failed
        // version from the history.
        Assert.Equal((UpdateState.RolledBack, "2.0.0", 0), (plan.Marker.State, plan.Marker.FailedVersion, plan.Marker.Attempts));
        Assert.Equal(["1.0.0"], plan.Marker.History);
    }

    [Fact]
    public void PendingVersionRollsBackWhenUnhealthy() =>
        Assert.Equal(UpdateState.RolledBack, new LaunchPlanner().OnUnhealthy(Pending, "crashed").State);
}
