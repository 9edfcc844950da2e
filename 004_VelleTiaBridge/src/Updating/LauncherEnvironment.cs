namespace VelleTia.Bridge.Updating;

/// <summary>
/// The two environment variables the launcher sets on the Bridge it starts. <c>VELLETIA_HEALTH_FILE</c>
/// names the health file for this launch; <c>VELLETIA_STOP_ON_STDIN</c> is <c>1</c> when the Bridge
/// should stop once its standard input is closed.
/// </summary>
public sealed record LauncherEnvironment(string? HealthFile, bool StopOnStdin)
{
    public static LauncherEnvironment Current { get; } = new(
        Environment.GetEnvironmentVariable("VELLETIA_HEALTH_FILE") is { Length: > 0 } value ? value : null,
        Environment.GetEnvironmentVariable("VELLETIA_STOP_ON_STDIN") == "1");
}
