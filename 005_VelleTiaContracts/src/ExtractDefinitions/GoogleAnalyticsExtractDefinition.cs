using System.Text.Json.Serialization;

namespace VelleTia.Contracts.ExtractDefinitions;

/// <summary>
/// The column layout of the <c>google_analytics</c> extract: a Google Analytics 4 report - a
/// predefined <see cref="Report">Report</see> (see <see cref="GoogleAnalyticsReports"/>) or a
/// <see cref="Dimensions">Dimensions</see> + <see cref="Metrics">Metrics</see> pair naming the
/// Data API fields to fetch.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record GoogleAnalyticsExtractDefinition(
    string? Report = null,
    IReadOnlyList<string>? Dimensions = null,
    IReadOnlyList<string>? Metrics = null,
    string? StartDate = null,
    int? LookbackDays = null)
{
    /// <summary>
    /// The largest number of dimensions a report may carry. Generous against the predefined
    /// reports, whose widest has five.
    /// </summary>
    public const int MaxDimensions = 9;

    /// <summary>
    /// The first day a backfill reads when no <see cref="StartDate"/> is named.
    /// </summary>
    public const string DefaultStartDate = "2019-01-01";

    /// <summary>
    /// How many days, counting back from the last completed one, a poll reads when no
    /// <see cref="LookbackDays"/> is named.
    /// </summary>
    public const int DefaultLookbackDays = 3;

    /// <summary>
    /// The largest <see cref="LookbackDays">LookbackDays</see> accepted.
    /// </summary>
    public const int MaxLookbackDays = 30;

    /// <summary>The dimension that is the day.</summary>
    public const string DateDimension = "date";

    /// <summary>
    /// Names a predefined report (see <see cref="GoogleAnalyticsReports"/>), or brings its own;
    /// never both.
    /// </summary>
    public string? Report { get; init; } = Report;

    /// <summary>The report's dimensions by Data API name, in column order (only without a <see cref="Report"/>).</summary>
    public IReadOnlyList<string>? Dimensions { get; init; } = Dimensions;

    /// <summary>The report's metrics by Data API name, in column order (only without a <see cref="Report"/>).</summary>
    public IReadOnlyList<string>? Metrics { get; init; } = Metrics;

    /// <summary>
    /// A backfill's first day: an absolute <c>YYYY-MM-DD</c>, <c>NdaysAgo</c>, <c>yesterday</c> or
    /// <c>today</c>. Defaults to <see cref="DefaultStartDate">DefaultStartDate</see>.
    /// </summary>
    public string? StartDate { get; init; } = StartDate;

    /// <summary>
    /// How many days, counting back from the last completed one, a poll reads (an integer
    /// 0-30; null = <see cref="DefaultLookbackDays">DefaultLookbackDays</see>).
    /// </summary>
    public int? LookbackDays { get; init; } = LookbackDays;

    /// <summary>The effective <see cref="StartDate">StartDate</see>.</summary>
    [JsonIgnore]
    public string EffectiveStartDate => string.IsNullOrWhiteSpace(StartDate) ? DefaultStartDate : StartDate.Trim();

    /// <summary>The effective <see cref="LookbackDays">LookbackDays</see>.</summary>
    [JsonIgnore]
    public int EffectiveLookbackDays => LookbackDays ?? DefaultLookbackDays;

    /// <summary>
    /// The report this definition reads: the <see cref="GoogleAnalyticsReports">predefined
    /// report</see> it names, or a report named <paramref name="name"/> of the definition's own
    /// dimensions and metrics, trimmed of whitespace. (The caller is expected to have checked
    /// <see cref="Problem"/> first.)
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The definition is invalid - <see cref="Problem"/> names how.
    /// </exception>
    public GoogleAnalyticsReport Resolve(string name) =>
        Problem() is { } problem
            ? throw new InvalidOperationException(problem)
            : Report is { } report
                ? GoogleAnalyticsReports.Find(report)!
                : new GoogleAnalyticsReport(name, [.. (Dimensions ?? []).Select(static d => d.Trim())], [.. (Metrics ?? []).Select(static m => m.Trim())]);

    /// <summary>Names what is wrong with this definition, or <see langword="null"/> when it is valid.</summary>
    public string? Problem()
    {
        // A predefined report skips the name and column checks, but StartDate and LookbackDays are
        // still checked for both kinds of definition.
        if (Report is not null)
        {
            // A predefined report fixes its own columns. Even an empty 'dimensions' or 'metrics'
            // list alongside 'report' is refused, because only null counts as absent.
            if (Dimensions is not null || Metrics is not null)
            {
                return "A google_analytics definition names a predefined 'report' or brings its own 'dimensions' and 'metrics', not both.";
            }

            // Find trims and ignores case, so ' Pages ' names the 'pages' report. Resolve relies
            // on this check when it uses the '!' on Find.
            if (GoogleAnalyticsReports.Find(Report) is null)
            {
                // The message lists every predefined name from All, so it stays current when a
                // report is added.
                return $"'{Report}' is not a predefined Google Analytics report; they are {string.Join(", ", GoogleAnalyticsReports.All.Select(static r => $"'{r.Name}'"))}.";
            }
        }
        else
        {
            // A custom report needs at least one metric, while dimensions may be omitted or empty.
            // A null Metrics and an empty list are treated alike.
            if (Metrics is not { Count: > 0 })
            {
                return "A google_analytics definition names a predefined 'report', or lists its own 'metrics' (and, optionally, 'dimensions').";
            }

            // A missing Dimensions list counts as none, so the checks below work the same for null
            // and for an empty list.
            var dimensions = Dimensions ?? [];

            // The limit counts entries as listed, before duplicates are caught, so nine dimensions
            // with a repeat still pass this check and fail the duplicate one.
            if (dimensions.Count > MaxDimensions)
            {
                return $"A Google Analytics report takes at most {MaxDimensions} dimensions; this one has {dimensions.Count}.";
            }

            // Each name is checked against the API-name pattern before any column is derived from
            // it. A null entry fails here, because IsApiName rejects null, so the later Trim and
            // ColumnName calls never see one.
            if (dimensions.Concat(Metrics).FirstOrDefault(static n => !IsApiName(n)) is { } badName)
            {
                return $"'{badName}' is not a Google Analytics API name (like 'sessionSource', 'totalUsers' or 'customEvent:plan').";
            }

            // Columns are compared by their ColumnName, ignoring case, so 'customEvent:plan' and
            // 'customEvent_plan' both become 'customEvent_plan' and collide. So do 'sessions' and
            // 'Sessions'. The grouping trims first so that surrounding spaces cannot hide a
            // duplicate.
            if (dimensions.Concat(Metrics)
                .GroupBy(static n => ColumnName(n.Trim()), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(static g => g.Count() > 1) is { } duplicated)
            {
                // The message shows the first offending entry trimmed, along with the shared
                // column name, so a case or symbol collision can be traced back to its source
                // name.
                return $"The definition lists '{duplicated.First().Trim()}' more than once (columns are named '{duplicated.Key}').";
            }
        }

        // The check runs on the trimmed value, the same one EffectiveStartDate returns. An empty
        // or blank StartDate is not null, so it reaches IsDate and is reported here rather than
        // falling back to the default.
        if (StartDate is not null && !IsDate(StartDate.Trim()))
        {
            return "'start_date' is a date as YYYY-MM-DD, 'NdaysAgo', 'yesterday' or 'today'; "
                + $"'{StartDate}' is not.";
        }

        // Null falls back to DefaultLookbackDays. Otherwise both ends of 0..MaxLookbackDays are
        // inclusive, so 0 and 30 are valid and -1 and 31 are not.
        return LookbackDays is null or (>= 0 and <= MaxLookbackDays)
            ? null
            : $"'lookback_days' is 0 to {MaxLookbackDays}; {LookbackDays} is not.";
    }

    /// <summary>
    /// <paramref name="apiName">apiName</paramref>'s column name: the Data API name with every
    /// character that is not a letter, digit or underscore mapped to underscore and trailing
    /// underscores trimmed (<c>customEvent:plan</c> is <c>customEvent_plan</c>).
    /// </summary>
    public static string ColumnName(string apiName)
    {
        // The capacity is the input length, because the output never has more characters than the
        // input.
        var builder = new System.Text.StringBuilder(apiName.Length);

        foreach (var character in apiName)
        {
            // Only ASCII letters and digits survive. Any other character, including a non-ASCII
            // letter, becomes '_', which keeps column names in a plain ASCII form.
            builder.Append(char.IsAsciiLetterOrDigit(character) || character is '_' ? character : '_');
        }

        // Trailing underscores are removed, so a name ending in a symbol loses it: 'a:b-' becomes
        // 'a_b'. Leading and inner underscores are kept.
        return builder.ToString().TrimEnd('_');
    }

    /// <summary>Whether <paramref name="value">value</paramref> is a date the Data API accepts.</summary>
    public static bool IsDate(string value) =>
        value is "today" or "yesterday" || DaysAgo().IsMatch(value)
            || DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// <summary>
    /// Trimming here matches the trimming in Resolve and in the duplicate check, so stored names
    /// may carry surrounding spaces.
    /// </summary>
    private static bool IsApiName(string name) => name is not null && ApiName().IsMatch(name.Trim());

    /// <summary>
    /// The pattern takes a plain name (a letter, then letters, digits or underscores). It can be
    /// followed by a ':' scope such as 'customEvent:plan', and the scope may end in one bracketed
    /// part. The name is trimmed before matching, so surrounding spaces pass.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*(?::[A-Za-z0-9_.\-]+(?:\[[A-Za-z0-9_.\-]+\])?)?$")]
    private static partial System.Text.RegularExpressions.Regex ApiName();

    /// <summary>
    /// This matches only a whole-number count with lowercase 'daysAgo', such as '7daysAgo'. There
    /// is no sign or spaces, and '0daysAgo' is accepted.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9]+daysAgo$")]
    private static partial System.Text.RegularExpressions.Regex DaysAgo();
}

/// <summary>A report a <see cref="GoogleAnalyticsExtractDefinition">definition</see> reads: its name, dimensions and metrics, in column order.</summary>
/// <param name="Name">The report's name.</param>
/// <param name="Dimensions">The Data API dimension names, in column order.</param>
/// <param name="Metrics">The Data API metric names, in column order.</param>
/// <param name="Description">What the report shows, for the predefined reports (a definition's own has none).</param>
public sealed record GoogleAnalyticsReport(
    string Name,
    IReadOnlyList<string> Dimensions,
    IReadOnlyList<string> Metrics,
    string? Description = null)
{
    /// <summary>Whether the report carries the <c>date</c> dimension.</summary>
    public bool HasDate => Dimensions.Contains(GoogleAnalyticsExtractDefinition.DateDimension, StringComparer.Ordinal);
}

/// <summary>The predefined reports: a property's GA4 reports, the way its dashboard shows them.</summary>
public static class GoogleAnalyticsReports
{
    /// <summary>Every predefined report.</summary>
    public static IReadOnlyList<GoogleAnalyticsReport> All { get; } =
    [
        new GoogleAnalyticsReport(
            "daily_overview",
            ["date"],
            ["activeUsers", "newUsers", "totalUsers", "sessions", "engagedSessions", "screenPageViews", "eventCount", "keyEvents", "totalRevenue", "userEngagementDuration"],
            "Users, sessions, views, events, key events and revenue per day."),
        new GoogleAnalyticsReport(
            "traffic_acquisition",
            ["date", "sessionDefaultChannelGroup", "sessionSource", "sessionMedium", "sessionCampaignName"],
            ["sessions", "engagedSessions", "totalUsers", "newUsers", "screenPageViews", "eventCount", "keyEvents", "totalRevenue"],
            "Sessions by the session's channel, source, medium and campaign (Acquisition > Traffic acquisition)."),
        new GoogleAnalyticsReport(
            "user_acquisition",
            ["date", "firstUserDefaultChannelGroup", "firstUserSource", "firstUserMedium", "firstUserCampaignName"],
            ["newUsers", "totalUsers", "engagedSessions", "keyEvents", "totalRevenue"],
            "New users by the first user's channel, source, medium and campaign (Acquisition > User acquisition)."),
        new GoogleAnalyticsReport(
            "pages",
            ["date", "hostName", "pagePath", "pageTitle"],
            ["screenPageViews", "activeUsers", "userEngagementDuration", "eventCount", "keyEvents"],
            "Views and engagement by page (Engagement > Pages and screens)."),
        new GoogleAnalyticsReport(
            "landing_pages",
            ["date", "landingPage"],
            ["sessions", "activeUsers", "newUsers", "engagedSessions", "keyEvents", "totalRevenue"],
            "Sessions by the page they started on (Engagement > Landing page)."),
        new GoogleAnalyticsReport(
            "events",
            ["date", "eventName"],
            ["eventCount", "totalUsers", "eventValue", "keyEvents"],
            "Events by name (Engagement > Events)."),
        new GoogleAnalyticsReport(
            "geography",
            ["date", "country", "region", "city"],
            ["activeUsers", "newUsers", "sessions", "engagedSessions", "keyEvents"],
            "Users and sessions by country, region and city (User attributes > Demographic details)."),
        new GoogleAnalyticsReport(
            "technology",
            ["date", "deviceCategory", "operatingSystem", "browser", "platform"],
            ["activeUsers", "sessions", "engagedSessions", "screenPageViews"],
            "Users and sessions by device, operating system, browser and platform (Tech > Tech details)."),
        new GoogleAnalyticsReport(
            "ecommerce_items",
            ["date", "itemId", "itemName", "itemCategory", "itemBrand"],
            ["itemsViewed", "itemsAddedToCart", "itemsPurchased", "itemRevenue"],
            "Items viewed, added to cart and purchased, and their revenue (Monetization > E-commerce purchases)."),
    ];

    /// <summary>The predefined report named <paramref name="name">name</paramref> (case-insensitive, trimmed), or <see langword="null"/> when it is not one of ours.</summary>
    public static GoogleAnalyticsReport? Find(string? name) =>
        name is null
            ? null
            : All.FirstOrDefault(r => string.Equals(r.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
