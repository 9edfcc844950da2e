namespace VelleTia.Edge.Updating;

/// <summary>Outcome of one health watch of a new version.</summary>
public enum HealthWatchResult
{
    /// <summary>The new version stayed alive for the whole window.</summary>
    Healthy,

    /// <summary>The absolute deadline expired with the new version alive.</summary>
    DeadlineExpired,

    /// <summary>The new version exited on its own.</summary>
    ProcessExited,

    /// <summary>The watch was cancelled.</summary>
    Cancelled
}
