using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Sources;

/// <summary>
/// A web API source, read through a named <see cref="Driver"/> that takes the source's
/// <see cref="Parameters"/> as its options.
/// </summary>
public sealed record ApiExtractorSourceConfig(
    string? Driver = null,
    IReadOnlyDictionary<string, string>? Parameters = null,
    string? RateLimitTier = null,
    JsonElement? DriverJson = null,
    bool? AllowUnsafeDownload = null,
    JsonElement? ColumnsJson = null,
    string? AuthenticationMethod = null)
{
    /// <summary>
    /// Unlike the file sources, this record has no ConnectionTimeoutSeconds and does not disallow
    /// unmapped keys.
    /// </summary>
    public const string Engine = "api_extractor";

    /// <summary>
    /// The driver parameter names of a client certificate and of its password, for a
    /// mutual-TLS connection.
    /// </summary>
    public const string ClientCertificateParameter = "clientCertificate";
    /// <summary>
    /// The certificate and its password travel as plain driver parameters, looked up by these exact
    /// names.
    /// </summary>
    public const string ClientCertificatePasswordParameter = "clientCertificatePassword";
}
