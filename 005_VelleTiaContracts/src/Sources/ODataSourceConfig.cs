using System.Collections.Generic;
using System.Text.Json;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// What an OData source's config may carry: the service URL, the page size, the pause
/// between two pages, the paging mode and the unsafe-download switch.
/// </summary>
public sealed record ODataSourceConfig(
    string ServiceUrl,
    int? PageSize = null,
    int? PagePauseMs = null,
    string? Paging = null,
    bool? AllowUnsafeDownload = null)
{
    /// <summary>The only engine's name as the catalogue writes it; also the directory under the source folder.</summary>
    public const string Engine = "odata";

    /// <summary>The paging modes a config may name: "key" pages by key, "skip" by $skip.</summary>
    public static readonly IReadOnlyList<string> PagingModes = ["key", "skip"];

    /// <summary>The rows a page asks for when the config names no page size.</summary>
    public const int DefaultPageSize = 5000;

    /// <summary>The largest page size a config may name.</summary>
    public const int MaxPageSize = 100_000;

    /// <summary>The pause between two pages of one source at most: one minute.</summary>
    public const int MaxPagePauseMs = 60_000;

    /// <summary>The key paging mode's name.</summary>
    public const string PagingKey = "key";

    /// <summary>The skip paging mode's name.</summary>
    public const string PagingSkip = "skip";
}
