using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using VelleTia.Contracts.Messages.ServerToBrowser;

namespace VelleTia.Contracts.Logs;

/// <summary>
/// Selection for the Activity Log — used by the exported-log page
/// (<c>ServerToBrowser/DownloadLog</c>) and the modal log view. All fields are optional;
/// a null <see cref="ResultTypes"/> matches every result type. The <see cref="Matches"/>
/// predicate holds the selection rules.
/// </summary>
/// <param name="RequestId">Plan run request GUID.</param>
/// <param name="JobId">Run Now job id.</param>
/// <param name="ResultTypes">Message result types to include; null ⇒ every type.</param>
/// <param name="Desc">Substring match against the log message (case-insensitive).</param>
/// <param name="DeviceUser">Substring match against the device-user string.</param>
/// <param name="Dw">Substring match against the destination-warehouse name.</param>
/// <param name="From">Earliest moment to include (inclusive).</param>
/// <param name="To">Latest moment to include (inclusive).</param>
public sealed partial record LogFilter(
    Guid? RequestId = null,
    long? JobId = null,
    IReadOnlyList<int>? ResultTypes = null,
    string? Desc = null,
    string? DeviceUser = null,
    string? Dw = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null)
{
    /// <summary>
    /// True when none of the fields are provided at all.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        RequestId is null && JobId is null && ResultTypes is null
        && string.IsNullOrWhiteSpace(Desc) && string.IsNullOrWhiteSpace(DeviceUser)
        && string.IsNullOrWhiteSpace(Dw) && From is null && To is null;

    /// <summary>
    /// True when <paramref name="entry"/> satisfies every set criterion (an unset criterion matches
    /// everything).
    /// <see cref="Desc"/> accepts quoted phrases: text in double quotes is one term (so HTML/diff
    /// snippets can still match), the rest is split on whitespace — any term may appear (OR).
    /// </summary>
    public bool Matches(EntityLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The checks run in this order and stop at the first failure, so later criteria are never
        // evaluated for entries that fail earlier ones.
        if (!MatchesRun(entry.RequestId, entry.JobId))
            return false;
        if (ResultTypes is not null && !ResultTypes.Contains(entry.ResultType))
            return false;
        if (!MatchesText(entry.Message))
            return false;
        if (!Contains(entry.DeviceUser, DeviceUser) || !Contains(entry.Dw, Dw))
            return false;
        // From and To are both inclusive, so an entry stamped exactly at either bound is kept.
        if (From is not null && entry.At < From.Value)
            return false;
        if (To is not null && entry.At > To.Value)
            return false;
        return true;
    }

    /// <summary>True when the run id (request id or job id) satisfies both identifier filters.</summary>
    public bool MatchesRun(Guid? requestId, long? jobId) =>
        (RequestId is null || requestId == RequestId) && (JobId is null || jobId == JobId);

    /// <summary>True when <paramref name="message"/> contains any term of <see cref="Desc"/> (or no term is set).</summary>
    public bool MatchesText(string? message)
    {
        var terms = DescTerms(Desc);
        // Terms are OR-ed. A null message fails once any term is set, while a Desc of only
        // whitespace gives no terms and matches everything.
        return terms.Count == 0 || (message is not null && terms.Any(t => message.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Splits a Desc query into terms: text in double quotes is one term (kept whole), the rest is
    /// split on whitespace. An unterminated quote is treated as a plain character.
    /// </summary>
    public static IReadOnlyList<string> DescTerms(string? desc)
    {
        if (string.IsNullOrWhiteSpace(desc))
        {
            return [];
        }

        // Only non-empty quoted phrases count: a pair of empty quotes "" yields no term. The lazy
        // .*? pairs quotes in order, so "a" b "c" gives the terms a and c, not one long phrase.
        var phrases = QuotedPhrase().Matches(desc).Select(m => m.Groups[1].Value).Where(p => p.Length > 0);
        // Quoted phrases are replaced by a space so the remaining text splits on each side of
        // them, e.g. x"y"z gives the terms y, x and z.
        var unquoted = QuotedPhrase().Replace(desc, " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return [.. phrases, .. unquoted];
    }

    /// <summary>
    /// A part that is blank or only whitespace is treated as unset and matches even a null value.
    /// Otherwise the part is trimmed first, so " abc " matches "xabcx".
    /// </summary>
    private static bool Contains(string? value, string? part) =>
        string.IsNullOrWhiteSpace(part) ||
        (value is not null && value.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase));

    [GeneratedRegex("\"(.*?)\"")]
    private static partial Regex QuotedPhrase();
}
