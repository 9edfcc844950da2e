namespace VelleTia.Contracts.StepConfigs;

/// <summary>Bridge-step config for <c>source.extract</c>.</summary>
/// <param name="DataSourceId">Lineage <c>DataSource.Id</c>.</param>
/// <param name="Statement">Engine-specific, e.g. SQL for SQL engines.</param>
public sealed record ExtractConfig(
    long DataSourceId,
    string Statement);
