namespace VelleTia.Contracts.StepMetrics;

/// <summary>
/// Per-call rollup for a transformation bridge step (e.g. a view materialization or a BI refresh
/// dispatch).
/// </summary>
public sealed record TransformationMetrics(
    bool Materialized,
    long? Rows = null,
    long BuildMs = 0);
