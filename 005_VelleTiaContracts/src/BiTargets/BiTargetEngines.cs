using System;
using System.Collections.Generic;

namespace VelleTia.Contracts.BiTargets;

/// <summary>
/// Wire values for the kind of BI engine a target refreshes; they are compared as exact strings, so
/// renaming one strands stored targets.
/// </summary>
public static class BiTargetEngines
{
    public const string Tableau = "tableau";
    public const string PowerBi = "power_bi";
    public const string PelvoTorNow = "pelvotor_now";
}

/// <summary>Server-owned semantic target configuration.</summary>
public sealed record TableauTargetConfig(
    string ServerUrl,
    string Site,
    string? ApiVersion = null,
    string? Deployment = null);

/// <summary>How a Tableau site is hosted.</summary>
/// <remarks>
/// The deployment is a property of the configuration, not of the server version: a site is one or
/// the other for its whole life.
/// </remarks>
public static class TableauDeployments
{
    /// <summary>A self-hosted Tableau Server.</summary>
    public const string Embedded = "embedded";

    /// <summary>A Tableau Cloud pod.</summary>
    public const string Cloud = "cloud";

    /// <summary>
    /// Order is Embedded then Cloud; the collection expression builds a fresh list once, at type
    /// initialisation.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Embedded, Cloud];

    /// <summary>The Tableau Cloud domain that per-site pod hosts live under.</summary>
    public const string CloudDomain = "online.tableau.com";

    /// <summary>The deployment a target config resolves to. Embedded is the default.</summary>
    public static string Of(TableauTargetConfig config)
    {
        // A null config throws, while a null, empty or whitespace deployment falls back to
        // Embedded, so older configs without the field stay valid.
        ArgumentNullException.ThrowIfNull(config);
        // Only trimmed, not lower-cased or checked against All, so " Cloud " comes back as
        // "Cloud", which does not equal the Cloud constant.
        return string.IsNullOrWhiteSpace(config.Deployment) ? Embedded : config.Deployment.Trim();
    }

    /// <summary>True for a per-site `….online.tableau.com` host rather than the generic one.</summary>
    public static bool IsCloudPod(string host) =>
        host.EndsWith("." + CloudDomain, StringComparison.OrdinalIgnoreCase)
        && host.Length > CloudDomain.Length + 1;
}
