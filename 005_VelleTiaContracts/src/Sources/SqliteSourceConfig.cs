using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// What the sqlite engine's config may carry:
/// { file: {location, allow_unsafe_download?, host_key_fingerprint?, ftps_mode?},
///   allow_unsafe_download?, connection_timeout_seconds? }.
/// </summary>
/// <remarks>
/// Unknown members are refused from its wire body.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SqliteSourceConfig(
    FileLocation File,
    bool? AllowUnsafeDownload = null,
    int? ConnectionTimeoutSeconds = null)
{
    /// <summary>The only engine's name as the catalogue writes it; also the directory under the source folder.</summary>
    public const string Engine = "sqlite";
}
