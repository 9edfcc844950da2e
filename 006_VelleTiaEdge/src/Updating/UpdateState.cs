namespace VelleTia.Edge.Updating;

/// <summary>Lifecycle state of an installed version.</summary>
public enum UpdateState
{
    /// <summary>A stable version.</summary>
    Stable,

    /// <summary>New version started, observation incomplete.</summary>
    Pending,

    /// <summary>Rolled back.</summary>
    RolledBack
}
