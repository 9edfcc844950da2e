using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// What the google_analytics engine's config may carry: the GA4 property's numeric id as
/// "property_id", optionally with the fetch's own TLS gate and the connection's timeout.
/// </summary>
/// <remarks>
/// Unknown members are refused rather than ignored, so a misfiled setting cannot sit in a
/// saved config unread.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record GoogleAnalyticsSourceConfig(
    string? PropertyId = null,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    /// <summary>The only engine's name as the catalogue writes it; also the directory under the source folder.</summary>
    public const string Engine = "google_analytics";

    /// <summary>The Google OAuth scope this engine asks for its reports.</summary>
    public const string Scope = "https://www.googleapis.com/auth/analytics.readonly";

    /// <summary>
    /// The property's numeric id out of PropertyId, or null when PropertyId is not one
    /// (a measurement id such as G-XXXXXXX is not).
    /// </summary>
    [JsonIgnore]
    public string? PropertyNumber => PropertyNumberOf(PropertyId);

    /// <summary>
    /// The property's numeric id out of a property_id, with an optional properties/ prefix;
    /// null when it is not a plain number.
    /// </summary>
    public static string? PropertyNumberOf(string? propertyId)
    {
        // Null, empty and whitespace-only ids give null here, so the regex never sees them.
        if (string.IsNullOrWhiteSpace(propertyId))
        {
            return null;
        }

        // Trimming lets "  properties/42 " match; the pattern's anchors otherwise refuse
        // surrounding spaces.
        var matched = PropertyIdPattern().Match(propertyId.Trim());

        // Only the digits come back: "properties/123456789" gives "123456789", and more than 20
        // digits gives null.
        return matched.Success ? matched.Groups["number"].Value : null;
    }

    /// <summary>
    /// The complaint the operator reads about PropertyId, or null when it is a property's
    /// numeric id.
    /// </summary>
    public string? PropertyProblem()
    {
        // Any id the pattern accepts needs no complaint, so the checks below only explain
        // failures.
        if (PropertyNumber is not null)
        {
            return null;
        }

        // An absent id gets its own message so the operator learns the field is required, not
        // malformed.
        if (string.IsNullOrWhiteSpace(PropertyId))
        {
            return "A google_analytics source needs 'property_id': the GA4 property's number, " +
                   "from Admin > Property details.";
        }

        // An id starting "G-" in any case is named as a measurement id; everything else is only
        // told the expected shape.
        return PropertyId.Trim().StartsWith("G-", System.StringComparison.OrdinalIgnoreCase)
            ? $"'{PropertyId.Trim()}' is a measurement id of a data stream; 'property_id' is the " +
              "property's number, from Admin > Property details."
            : $"'{PropertyId.Trim()}' is not a GA4 property id; it is a number like 123456789, from " +
              "Admin > Property details.";
    }

    /// <summary>"123456789", with the reporting API's properties/ prefix or not.</summary>
    [GeneratedRegex("^(?:properties/)?(?<number>[0-9]{1,20})$", RegexOptions.IgnoreCase)]
    private static partial Regex PropertyIdPattern();
}
