using System.Text.Json;
using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>A data source or target of a step: its kind and its kind-specific configuration.</summary>
public sealed record Endpoint(long Id, string Kind, JsonElement Config);

/// <summary>What a step writes: an output by id, of an <see cref="Outputs.OutputKinds"/> kind, under a name.</summary>
public sealed record ExtractOutput(long OutputId, string Kind, string Name);

/// <summary>One object a discovery found; columns and definition only when asked for.</summary>
public sealed record DiscoveredObject(
    string? Schema,
    string Name,
    ObjectKind Kind,
    IReadOnlyList<Loads.ColumnType>? Columns = null,
    string? Definition = null);

/// <summary>One entry of a local diagnostic log; Ts is Unix-epoch milliseconds.</summary>
public sealed record LocalLogEntry(long Ts, LogLevel Level, string Message, string? Exception = null);
