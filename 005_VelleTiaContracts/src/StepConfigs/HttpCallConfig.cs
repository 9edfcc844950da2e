/*
 * Immutable record holding an HTTP method and URL, plus an optional credential id and JSON body.
 */
using System.Text.Json;

namespace VelleTia.Contracts.StepConfigs;

public sealed record HttpCallConfig(
    string Method,
    string Url,
    long? CredentialId = null,
    JsonElement? Body = null
);
