namespace VelleTia.Contracts.Transformations;

/// <summary>
/// A named SQL transformation. Name is the map key (e.g. TimeSpan,
/// SOOrder_Extended_Plus_Summary); Sql is one or more SELECT statements
/// (';'-separated); Materialized marks a transformation run as a materialized view.
/// </summary>
public sealed record TransformationDefinition(
    string Name,
    string Sql,
    bool Materialized);
