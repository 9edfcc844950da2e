namespace VelleTia.Edge.Updating;

/// <summary>
/// The agent's own record of what is installed and how the last update went.
/// </summary>
public sealed record UpdateMarker(
    string? Version,
    UpdateState State,
    string? PreviousVersion = null,
    int Attempts = 0,
    string? FailedVersion = null,
    string? FailureReason = null,
    IReadOnlyList<string>? History = null)
{
    /// <summary>The versions recorded so far; never <c>null</c>.</summary>
    public IReadOnlyList<string> History { get; init; } = History ?? Array.Empty<string>();

    /// <summary>
    /// Records compare lists by reference, so History is compared element by element to make two
    /// markers with the same versions equal.
    /// </summary>
    public bool Equals(UpdateMarker? other)
    {
        return other is not null
            && Version == other.Version
            && State == other.State
            && PreviousVersion == other.PreviousVersion
            && Attempts == other.Attempts
            && FailedVersion == other.FailedVersion
            && FailureReason == other.FailureReason
            && History.SequenceEqual(other.History);
    }

    public override int GetHashCode()
    {
        // Only the history's length is hashed, which stays consistent with Equals: equal sequences
        // always have equal counts.
        return HashCode.Combine(Version, State, PreviousVersion, Attempts, FailedVersion, FailureReason, History.Count);
    }

    /// <summary>
    /// The record to use when no marker has been written yet.
    /// </summary>
    /// <remarks>
    /// <see cref="UpdateState.Stable"/> with <c>null</c> <see cref="Version"/>: the launcher resolves that
    /// to the installer copy on the next start and baselines it there.
    /// </remarks>
    public static UpdateMarker Initial { get; } = new(
        Version: null,
        State: UpdateState.Stable,
        PreviousVersion: null,
        Attempts: 0,
        FailedVersion: null,
        FailureReason: null,
        History: null);
}
