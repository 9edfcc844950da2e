namespace VelleTia.Bridge.Updating;

/// <summary>What happened when the user asked the Bridge to install now.</summary>
public enum UpdateNowStatus
{
    /// <summary>The update has started.</summary>
    Started,

    /// <summary>An update was already under way.</summary>
    AlreadyInstalling,

    /// <summary>There is nothing to install — the Bridge is on the assigned version.</summary>
    NothingToInstall,

    /// <summary>This installation cannot be updated from the Bridge.</summary>
    CannotInstall,
}
