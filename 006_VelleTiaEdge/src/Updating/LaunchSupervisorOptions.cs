namespace VelleTia.Edge.Updating;

/// <summary>
/// Configuration of the launcher.
/// </summary>
public sealed class LaunchSupervisorOptions
{
    /// <summary>
    /// The configuration section these options are bound from.
    /// </summary>
    public const string SectionName = "Launcher";

    /// <summary>How long a pending version has to prove itself healthy.</summary>
    public TimeSpan HealthDeadline { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>How often the health file is checked. The file is small; there is no reason to wait longer.</summary>
    public TimeSpan HealthPollInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>How long the process gets to exit after the stop is requested before it is killed.</summary>
    public TimeSpan StopGracePeriod { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Pause between a failed start and trying again, so a process that dies instantly cannot spin.</summary>
    public TimeSpan RestartDelay { get; set; } = TimeSpan.FromSeconds(5);
}
