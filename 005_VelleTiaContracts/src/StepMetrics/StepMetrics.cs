namespace VelleTia.Contracts.StepMetrics;

/// <summary>One metrics.json record from a delete-refresh step.</summary>
public sealed record BiRefreshMetrics(string RefreshId, string State, long DurationMs);

/// <summary>A metrics.json record from a create-database step: Created is the warehouse's first creation; SchemaCreated is the step's own DDL.</summary>
public sealed record CreateDatabaseMetrics(bool Created, bool SchemaCreated = false);

/// <summary>A metrics.json record from a discover step.</summary>
public sealed record DiscoverMetrics(int Objects = 0, int Columns = 0, int Parts = 1);

/// <summary>A metrics.json record from a drop-view step.</summary>
public sealed record DropViewMetrics(bool Dropped = false);
