namespace VelleTia.Edge.Updating;

/// <summary>
/// Decides which version starts, and what becomes of the marker behind that decision.
/// </summary>
/// <remarks>
/// A pending version gets <see cref="MaxPendingAttempts"/> chances to prove itself healthy; if none do, the next
/// start goes back to the previous version, so a version that crashes at start cannot keep restarting.
/// </remarks>
public sealed class LaunchPlanner
{
    /// <summary>Runs of a pending version that may fail before it is rolled back.</summary>
    public const int MaxPendingAttempts = 2;

    /// <summary>Versions remembered in the marker's history.</summary>
    public const int MaxRetainedVersions = 3;

    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    /// <summary>The version to start, and the marker to record before starting it.</summary>
    public LaunchPlan PlanStart(UpdateMarker marker, IReadOnlySet<string> installed)
    {
        // Versions in history whose folders are gone are dropped first, so no later step can pick
        // one that cannot be started.
        var history = marker.History.Where(installed.Contains).Distinct(Names).ToList();
        marker = marker with { History = history };

        if (marker.State != UpdateState.Pending)
            return PlanKnownGood(marker, installed);

        var pending = marker.Version;
        // A pending marker with nothing installed to start is rolled back at once, without
        // spending an attempt.
        if (pending is null || !installed.Contains(pending))
            return PlanKnownGood(RollBack(marker, $"Version {marker.Version ?? "(unknown)"} is not installed in app/versions."), installed);

        // Attempts counts starts already made; with MaxPendingAttempts 2, a third start of a
        // version that never turned healthy rolls it back instead.
        if (marker.Attempts >= MaxPendingAttempts)
            return PlanKnownGood(RollBack(marker,
                $"Version {pending} did not start after {marker.Attempts} attempt(s)."), installed);

        // The pending version leads the history and up to three others follow, so history may hold
        // four entries while one is pending.
        var kept = new[] { pending }.Concat(history.Where(version => !Names.Equals(version, pending)).Take(MaxRetainedVersions)).ToList();

        // The attempt is counted in the marker before the process starts, so a crash that kills
        // the launcher still uses up the attempt.
        return new LaunchPlan(pending, WatchForHealth: true, marker with { History = kept, Attempts = marker.Attempts + 1 });
    }

    /// <summary>The marker to record after the seed put the baseline where the launcher starts from. It takes
    /// over as the single known version.</summary>
    public UpdateMarker AfterSeed(UpdateMarker marker, string baselineVersion)
        => marker with
        {
            Version = baselineVersion,
            State = marker.State == UpdateState.RolledBack ? UpdateState.RolledBack : UpdateState.Stable,
            PreviousVersion = null,
            Attempts = 0,
            History = [baselineVersion],
        };

    /// <summary>The marker as the version that has just stayed up is reported to be.</summary>
    /// <remarks>
    /// Checked against the marker on disk again, because this process is not the only writer: by now it may
    /// point at another version. Nothing to change then, so the marker on disk is returned untouched.
    /// </remarks>
    public UpdateMarker OnHealthy(UpdateMarker onDisk, string watchedVersion)
    {
        if (onDisk.State != UpdateState.Pending || !Names.Equals(onDisk.Version, watchedVersion))
            return onDisk;

        // Only the healthy version moves to the front; history is then cut to three, dropping the
        // oldest.
        var history = new[] { watchedVersion }.Concat(onDisk.History.Where(version => !Names.Equals(version, watchedVersion))).Take(MaxRetainedVersions).ToList();
        return onDisk with { State = UpdateState.Stable, Attempts = 0, History = history };
    }

    public UpdateMarker OnUnhealthy(UpdateMarker marker, string reason)
    {
        if (marker.State != UpdateState.Pending)
            return marker;

        return RollBack(marker, reason);
    }

    /// <summary>
    /// The failed version leaves the history too, so a later fallback through PlanKnownGood cannot
    /// start it again.
    /// </summary>
    private static UpdateMarker RollBack(UpdateMarker marker, string reason)
        => marker with
        {
            Version = marker.PreviousVersion,
            State = UpdateState.RolledBack,
            PreviousVersion = null,
            Attempts = 0,
            FailedVersion = marker.Version,
            FailureReason = reason,
            History = marker.History.Where(version => !Names.Equals(version, marker.Version)).ToList(),
        };

    /// <summary>
    /// Picks a version for a start that is watching nothing.
    /// </summary>
    /// <remarks>
    /// The marker's version wins while it is installed; the history is the fallback.
    /// </remarks>
    private static LaunchPlan PlanKnownGood(UpdateMarker marker, IReadOnlySet<string> installed)
    {
        // After a rollback with no previous version, Version is null and the newest history entry
        // is started instead.
        var target = marker.Version is { } current && installed.Contains(current)
            ? current
            : marker.History.FirstOrDefault();
        // Nothing installed and nothing remembered: the plan starts nothing, and the caller may
        // seed the baseline.
        if (target is null)
            return new LaunchPlan(null, WatchForHealth: false, marker with { Version = null, Attempts = 0 });

        var remembered = new[] { target }.Concat(marker.History.Where(entry => !Names.Equals(entry, target))).Take(MaxRetainedVersions).ToList();
        return new LaunchPlan(target, WatchForHealth: false, marker with { Version = target, Attempts = 0, History = remembered });
    }
}
