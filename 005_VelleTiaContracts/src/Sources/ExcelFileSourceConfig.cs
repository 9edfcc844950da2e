using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// An Excel file source: the workbook where <see cref="File"/> names it, a path, a UNC share, an
/// <c>ftp://</c>, <c>ftps://</c>, <c>sftp://</c> or <c>https://</c> URL. One file per source.
/// </summary>
/// <remarks>
/// Unmapped keys are a contract violation, not forward compatibility.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExcelFileSourceConfig(
    FileLocation File,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    /// <summary>
    /// File is the only way to give the workbook's location. Extensions cover macro-enabled and
    /// binary workbooks as well as the older .xls.
    /// </summary>
    public const string Engine = "excel_file";

    /// <summary>The workbook extensions an Excel source accepts.</summary>
    public static readonly IReadOnlyList<string> Extensions = [".xlsx", ".xlsm", ".xlsb", ".xls"];
}
