namespace VelleTia.Bridge.Ipc;

/// <summary>Plain-language text for an update's progress.</summary>
public static class IpcUpdateText
{
    /// <summary>Describes <paramref name="update"/>, or null when there is none.</summary>
    public static string? Describe(IpcUpdateInfo? update)
    {
        if (update is null)
        {
            return null;
        }

        // Any stage not listed, including AwaitingApproval, falls to the default arm, which also
        // covers an older assigned version.
        var text = update.Stage switch
        {
            IpcUpdateStage.Downloading => "Downloading version " + update.Version + ".",
            IpcUpdateStage.Verified => "Version " + update.Version + " is downloaded and verified.",
            IpcUpdateStage.Restarting => "Restarting on version " + update.Version + ".",
            IpcUpdateStage.Failed => "Installing version " + update.Version + " failed.",
            _ => update.IsOlder
                ? "PelvoTor assigned an older version: " + update.Version + "."
                : "Version " + update.Version + " is available.",
        };

        // Detail only adds to a waiting or failed update.
        var detail = update.Detail;
        // Binds as detail present and (stage is AwaitingApproval or Failed), because the pattern
        // "or" binds tighter than "&&". A null or empty detail leaves the text alone.
        return detail is { Length: > 0 } && update.Stage is IpcUpdateStage.AwaitingApproval or IpcUpdateStage.Failed
            ? text + " " + detail
            : text;
    }
}
