using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// A flat-file (CSV) source: one delimited file, taken where <see cref="File"/> names it (a path,
/// a UNC share, an <c>ftp://</c>, <c>ftps://</c>, <c>sftp://</c> or <c>https://</c> URL).
/// <see cref="Header"/> decides whether the first row names the columns.
/// </summary>
/// <remarks>
/// Unmapped keys are a contract violation, not forward compatibility.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CsvSourceConfig(
    FileLocation File,
    string? Delimiter = null,
    bool? Header = null,
    string? Encoding = null,
    string? Quote = null,
    int? SkipRows = null,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    /// <summary>
    /// File is required here, with no older Path form as Access has. Nothing in this record derives
    /// the delimiter from the extension, so a .tsv file still gets DefaultDelimiter unless
    /// Delimiter is set. All optional settings left null are meant to fall back to the Default
    /// constants.
    /// </summary>
    public const string Engine = "csv";

    /// <summary>Comma: the default <see cref="Delimiter"/>, what most files mean.</summary>
    public const string DefaultDelimiter = ",";

    /// <summary>UTF-8: the default <see cref="Encoding"/>.</summary>
    public const string DefaultEncoding = "utf-8";

    /// <summary>Double quote: the default <see cref="Quote"/>.</summary>
    public const string DefaultQuote = "\"";

    /// <summary>
    /// The most rows <see cref="SkipRows"/> may ask to skip.
    /// </summary>
    public const int MaxSkipRows = 1_000;

    /// <summary>
    /// The file extensions a CSV source accepts.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = [".csv", ".txt", ".tsv"];
}
