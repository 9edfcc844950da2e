namespace VelleTia.Contracts.StepConfigs;

/// <summary>
/// For <c>transformation.create_database</c> — which destination database registration to target.
/// </summary>
public sealed record CreateDatabaseConfig(long DatabaseId);
