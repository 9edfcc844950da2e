using System;
using System.Collections.Generic;
using System.Linq;

namespace VelleTia.Contracts.BiTargets;

/// <summary>
/// Cloud holds a PowerBiClouds code; null or blank resolves to the commercial cloud through Find.
/// </summary>
public sealed record PowerBiTargetConfig(
    string TenantId,
    Guid? WorkspaceId = null,
    string? Cloud = null);

/// <summary>A national cloud the Power BI REST API is hosted in.</summary>
public sealed record PowerBiCloud(
    string Code,
    string Name,
    Uri Authority,
    Uri ApiBaseAddress,
    string Scope)
{
    /// <summary>Whether the tenant signs in at the standard commercial Entra ID authority.</summary>
    /// <remarks>
    /// Sovereign tenants are on their own authority host; pointing them at login.microsoftonline.com
    /// fails discovery, because the tenant id is not registered there.
    /// </remarks>
    public bool UsesCommercialEntra => Authority == PowerBiClouds.CommercialAuthority;
}

/// <summary>The national clouds Power BI can be hosted in.</summary>
/// <remarks>
/// A connection records the cloud it was created in, because a tenant lives in exactly one: the
/// authority and the API host have to agree. The code is stored as a string rather than as an enum,
/// so that a code added later does not require touching storage.
/// </remarks>
public static class PowerBiClouds
{
    /// <summary>
    /// Stored codes; matched case-insensitively after trimming, so the spelling of these strings is
    /// the contract.
    /// </summary>
    public const string Commercial = "commercial";
    public const string Gcc = "gcc";
    public const string GccHigh = "gcc-high";
    public const string Dod = "dod";

    /// <summary>The cloud a connection without one is assumed to be in, which is all that existed before sovereign support.</summary>
    public static PowerBiCloud Default => All[0];

    /// <summary>
    /// Shared by reference with UsesCommercialEntra, which compares Uri values, so a trailing-slash
    /// difference would count as a different authority.
    /// </summary>
    internal static readonly Uri CommercialAuthority = new("https://login.microsoftonline.com/");
    private static readonly Uri UsGovernmentAuthority = new("https://login.microsoftonline.us/");

    /// <summary>
    /// Default takes index 0, so Commercial has to stay first.
    /// </summary>
    public static IReadOnlyList<PowerBiCloud> All { get; } =
    [
        new(Commercial, "Commercial", CommercialAuthority,
            new Uri("https://api.powerbi.com/"), "https://analysis.windows.net/powerbi/api/.default"),
        new(Gcc, "US Government (GCC)", CommercialAuthority,
            new Uri("https://api.powerbigov.us/"), "https://analysis.usgovcloudapi.net/powerbi/api/.default"),
        new(GccHigh, "US Government (GCC High)", UsGovernmentAuthority,
            new Uri("https://api.high.powerbigov.us/"), "https://high.analysis.usgovcloudapi.net/powerbi/api/.default"),
        new(Dod, "US Government (DoD)", UsGovernmentAuthority,
            new Uri("https://api.mil.powerbigov.us/"), "https://mil.analysis.usgovcloudapi.net/powerbi/api/.default"),
    ];

    /// <summary>
    /// Returns null for a code that is present but unknown, unlike the blank case, so callers can
    /// tell a typo from an absence.
    /// </summary>
    public static PowerBiCloud Find(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return Default;
        var trimmed = code.Trim();
        // "GCC-High" and " gcc-high " both resolve to GccHigh.
        return All.FirstOrDefault(c => string.Equals(c.Code, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>For error messages, so a typo names the accepted values.</summary>
    public static string Codes => string.Join(", ", All.Select(c => "'" + c.Code + "'"));
}
