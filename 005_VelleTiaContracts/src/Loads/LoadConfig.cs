/*
 * Describes how a table load is configured, using immutable records and string constants.
 * LoadConfig holds optional key columns, a watermark column, text options and a ReplaceFilter. The
 * filter names a column and a ReplaceBoundary, which is built from a string Kind plus optional
 * value, aggregate, column, offset, unit and expression fields. NeedsExpressions is computed and
 * not serialized: Kind constant with Offset 0 gives false, while Offset -1 gives true.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.Loads;

/// <summary>
/// Every member defaults to null, so a LoadConfig can be built with no arguments.
/// </summary>
public sealed record LoadConfig(
    IReadOnlyList<string>? KeyColumns = null,
    string? WatermarkColumn = null,
    ReplaceFilter? ReplaceFilter = null,
    string? BeforeFullLoad = null,
    string? DeletionSync = null
);

public sealed record ReplaceFilter(
    string Column,
    ReplaceBoundary Boundary,
    string Comparison = ReplaceFilter.AtOrAfter)
{
    /// <summary>
    /// Used as the default Comparison, so an omitted comparison means &gt;=.
    /// </summary>
    public const string AtOrAfter = ">=";
}

public sealed record ReplaceBoundary(
    string Kind,
    string? Value = null,
    string? Aggregate = null,
    string? Column = null,
    decimal? Offset = null,
    string? Unit = null,
    string? Expression = null)
{
    public const string Constant = "constant";
    /// <summary>
    /// The member name FromTable differs from its text value, aggregate.
    /// </summary>
    public const string FromTable = "aggregate";
    public const string Today = "today";
    public const string FromExpression = "expression";

    public const string Max = "max";
    public const string Min = "min";

    public const string Minute = "minute";
    public const string Hour = "hour";
    public const string Day = "day";
    public const string Week = "week";
    public const string Month = "month";
    public const string Year = "year";

    /// <summary>
    /// These lists hold the constants above in order, so a new constant must be added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds =
        [Constant, FromTable, Today, FromExpression];

    public static readonly IReadOnlyList<string> Units =
        [Minute, Hour, Day, Week, Month, Year];

    /// <summary>
    /// Unidades de dia pra cima: nada de horas nem minutos.
    /// </summary>
    public static readonly IReadOnlyList<string> DayUnits =
        [Day, Week, Month, Year];

    /// <summary>
    /// Verdadeiro quando o limite depende do momento da execucao: kinds today/expression ou
    /// offset diferente de zero.
    /// </summary>
    [JsonIgnore]
    public bool NeedsExpressions =>
        Kind == Today || Kind == FromExpression || Offset is { } o && o != 0m;
}

/// <summary>
/// Each All list repeats the constants above in declaration order.
/// </summary>
public static class LoadTypes
{
    public const string Full = "full";
    public const string Upsert = "upsert";
    public const string Replace = "replace";
    public const string Append = "append";

    public static IReadOnlyList<string> All { get; } =
        [Full, Upsert, Replace, Append];
}

/// <summary>
/// Full here has the same text as LoadTypes.Full but is a separate constant.
/// </summary>
public static class LoadOverrides
{
    public const string Default = "default";
    public const string Full = "full";
    public const string UpsertReplace = "upsert_replace";

    public static IReadOnlyList<string> All { get; } =
        [Default, Full, UpsertReplace];
}
