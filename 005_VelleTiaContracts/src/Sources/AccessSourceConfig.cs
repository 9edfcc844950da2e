using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// An MS Access source: the .mdb or .accdb file, given either as <c>file</c> with its
/// <c>location</c> (a path, a share or an <c>ftp://</c>, <c>ftps://</c>, <c>sftp://</c> or
/// <c>https://</c> URL), or as <c>path</c>, the older way of writing a path on the agent's machine
/// (<c>C:\data\sales.accdb</c>, <c>\\server\share\sales.accdb</c>).
/// </summary>
/// <remarks>
/// Unmapped keys are a contract violation, not forward compatibility.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AccessSourceConfig(
    string? Path = null,
    FileLocation? File = null,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    public const string Engine = "access";

    /// <summary>
    /// The longest <see cref="Path"/> accepted: the classic Windows path limit.
    /// </summary>
    public const int MaxPathLength = 260;

    /// <summary>
    /// The exact problem with where the file is, or null when exactly one of <see cref="Path"/>
    /// and <see cref="File"/> is given.
    /// </summary>
    public static string? LocationProblem(AccessSourceConfig config)
    {
        // A path of only whitespace counts as absent, the same as null or empty, so it neither
        // conflicts with File nor satisfies the need for a location.
        var hasPath = !string.IsNullOrWhiteSpace(config.Path);
        var hasFile = config.File is not null;

        // Both given is refused rather than one preferred, so a config never silently reads a
        // different file from the one its author meant.
        if (hasPath && hasFile)
        {
            return
                "An MS Access source config has 'file' or 'path', not both: 'file' is where the file is (a path, a share or an ftp://, ftps://, sftp:// or https:// URL), and 'path' the older way of writing a path on the agent's machine.";
        }

        if (!hasPath && !hasFile)
        {
            return
                "An MS Access source config needs 'file' with its 'location', the .mdb or .accdb file: a path (C:\\data\\sales.accdb, \\\\server\\share\\sales.accdb) or a URL (ftp://, ftps://, sftp://, https://).";
        }

        return null;
    }

    /// <summary>
    /// True when the location ends with one of the <see cref="Extensions"/>: for a URL, its path
    /// alone, unescaped, so a query string such as a signature doesn't get in the way.
    /// </summary>
    public static bool HasAccessExtension(string location)
    {
        var path = location.Trim();

        if (FileLocation.SchemeOf(path) is not null && Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            // Unescaping lets an encoded name, such as sales%2Eaccdb, still match.
            path = Uri.UnescapeDataString(uri.AbsolutePath);
        }

        // Case is ignored, so SALES.ACCDB matches as well as sales.accdb.
        return Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    public static readonly IReadOnlyList<string> Extensions = [".mdb", ".accdb"];
}
