namespace VelleTia.Bridge.Updating;

/// <summary>Tuning of <see cref="BridgeUpdater"/>.</summary>
public sealed class BridgeUpdaterOptions
{
    /// <summary>How long the last progress report may take to leave before the Bridge stops for its launcher.</summary>
    public TimeSpan ProgressFlushTimeout { get; set; } = TimeSpan.FromSeconds(5);
}
