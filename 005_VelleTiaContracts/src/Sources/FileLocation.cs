using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// A file source's reference: { location, allow_unsafe_download?, host_key_fingerprint?, ftps_mode? }.
/// AllowUnsafeDownload is the fetch's own gate; HostKeyFingerprint and FtpsMode tune how a
/// remote location is reached.
/// </summary>
/// <remarks>
/// Unknown members are refused from its wire body.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FileLocation(
    string Location,
    bool? AllowUnsafeDownload = null,
    string? HostKeyFingerprint = null,
    string? FtpsMode = null)
{
    /// <summary>
    /// The remote schemes a location may start with, compared case-insensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> Schemes =
        ["ftp://", "ftps://", "sftp://", "http://", "https://"];

    /// <summary>The FTPS modes.</summary>
    public static readonly IReadOnlyList<string> FtpsModes = ["explicit", "implicit"];

    /// <summary>The ftp:// scheme.</summary>
    public const string Ftp = "ftp://";

    /// <summary>The ftps:// scheme.</summary>
    public const string Ftps = "ftps://";

    /// <summary>The sftp:// scheme.</summary>
    public const string Sftp = "sftp://";

    /// <summary>The http:// scheme.</summary>
    public const string Http = "http://";

    /// <summary>The https:// scheme.</summary>
    public const string Https = "https://";

    /// <summary>The explicit FTPS mode's name.</summary>
    public const string FtpsExplicit = "explicit";

    /// <summary>The implicit FTPS mode's name.</summary>
    public const string FtpsImplicit = "implicit";

    /// <summary>
    /// The longest a location string may be, in characters.
    /// </summary>
    public const int MaxLocationLength = 2048;

    /// <summary>
    /// The scheme a location starts with, ignoring leading whitespace and case; null for
    /// anything that starts with none of them.
    /// </summary>
    public static string? SchemeOf(string location) =>
        Schemes.FirstOrDefault(s => location.TrimStart().StartsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a location ends with a path separator, ignoring trailing whitespace.
    /// </summary>
    public static bool EndsWithSeparator(string location)
    {
        // Trailing whitespace is dropped first, so "dir/ " still counts as ending with a
        // separator.
        var trimmed = location.TrimEnd();

        // An empty or whitespace-only location ends with nothing and gives false; both slash kinds
        // count.
        return trimmed.Length > 0 && trimmed[^1] is '/' or '\\';
    }
}
