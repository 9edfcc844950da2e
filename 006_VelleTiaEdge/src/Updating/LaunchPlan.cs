namespace VelleTia.Edge.Updating;

/// <summary>
/// What the launcher should start and how closely it should watch it.
/// </summary>
public sealed record LaunchPlan(
    string? Version,
    bool WatchForHealth,
    UpdateMarker Marker)
{
    /// <summary>
    /// <c>true</c> when no usable installation could be resolved and the launcher must baseline the
    /// installer copy before starting anything.
    /// </summary>
    public bool NeedsBaseline => Version is null;
}
