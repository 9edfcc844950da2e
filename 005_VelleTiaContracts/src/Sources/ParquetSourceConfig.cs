using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// What the parquet engine's config may carry:
/// { file: {location, allow_unsafe_download?, host_key_fingerprint?, ftps_mode?},
///   allow_unsafe_download?, connection_timeout_seconds? }.
/// Unknown members are refused.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ParquetSourceConfig(
    FileLocation File,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    /// <summary>The only engine's name as the catalogue writes it; also the directory under the source folder.</summary>
    public const string Engine = "parquet";

    /// <summary>The file extensions of a parquet source.</summary>
    public static readonly IReadOnlyList<string> Extensions = [".parquet", ".parq"];
}
