namespace VelleTia.Edge.Identity;

/// <summary>Options <c>Identity</c> section. Default values live on the property initializers.</summary>
public sealed class IdentityOptions
{
    /// <summary>Section name in the agent configuration.</summary>
    public const string SectionName = "Identity";

    /// <summary>
    /// One-time code generated in velletia-web.
    ///
    /// Spent at the very first start, or when a new one is installed next to an existing
    /// credential (reinstallation). Generating one and restarting the service is all a
    /// reinstallation takes.
    /// </summary>
    public string? EnrollmentCode { get; set; }

    /// <summary><c>Identity:RenewBeforeExpiry</c> (default 60s): the renewal starts once the token has less than this left to live.</summary>
    public TimeSpan RenewBeforeExpiry { get; set; } = TimeSpan.FromSeconds(60);
}
