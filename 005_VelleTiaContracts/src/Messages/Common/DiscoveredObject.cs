using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>One object a discovery found; columns and definition only when asked for.</summary>
public sealed record DiscoveredObject(
    string? Schema,
    string Name,
    ObjectKind Kind,
    IReadOnlyList<Loads.ColumnType>? Columns = null,
    string? Definition = null);
