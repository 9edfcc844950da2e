/*
 * Immutable record whose three fields all default to null, and whose ObjectName serializes as the
 * JSON property "object".
 */
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.StepConfigs;

public sealed record TestConnectionConfig(
    long? DatabaseId = null,
    Guid? WorkspaceId = null,
    [property: JsonPropertyName("object")] string? ObjectName = null
);
