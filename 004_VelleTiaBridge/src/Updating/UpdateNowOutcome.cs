namespace VelleTia.Bridge.Updating;

/// <summary>The answer to "install now": what happened, for which version, and a sentence for the person who asked.</summary>
public sealed record UpdateNowOutcome(UpdateNowStatus Status, string? Version, string Message);
