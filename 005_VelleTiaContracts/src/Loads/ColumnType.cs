namespace VelleTia.Contracts.Loads;

/// <summary>
/// Target-type of a column. Only for destination table creation — never input for DML.
/// <c>TargetType</c> is a DB-native type such as <c>bigint</c>, <c>text</c>,
/// <c>timestamp</c> — the server validates it against the systems catalog.
/// </summary>
/// <param name="Name">Column name — must appear in the source <c>SELECT</c>.</param>
/// <param name="TargetType">DB-native type of the destination table.</param>
public sealed record ColumnType(string Name, string TargetType);
