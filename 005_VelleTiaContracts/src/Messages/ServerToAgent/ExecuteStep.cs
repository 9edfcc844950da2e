using System.Collections.Generic;
using System.Text.Json;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Loads;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server-to-agent request to run one step of a run. Source, Target, Definition, TypeMapping,
/// Script, Outputs, Load and ColumnTypes are all optional, so a receiver must handle any of them
/// being null for a given RunType.
/// </summary>
[MessageType("ExecuteStep", Direction.ServerToAgent)]
public sealed record ExecuteStep(
    Guid RequestId,
    Guid RunId,
    RunType RunType,
    JsonElement Config,
    int? TimeoutSeconds = null,
    // Per-pair fields, populated per RunType.
    Endpoint? Source = null,
    Endpoint? Target = null,
    // Optional step definition passed alongside Config.
    JsonElement? Definition = null,
    // Type-mapping rules pushed from the server; null falls back to defaults.
    IReadOnlyList<TypeMappingRule>? TypeMapping = null,
    string? Script = null,
    IReadOnlyList<ExtractOutput>? Outputs = null,
    // Typed load parameters for load executors.
    ExtractLoad? Load = null,
    // Source/value column types used when writing back.
    IReadOnlyList<ColumnType>? ColumnTypes = null) : IMessage;
