namespace VelleTia.Contracts.StepConfigs;

/// <summary>For <c>transformation.drop_view</c> — what to drop off which destination DB.</summary>
public sealed record DropViewConfig(
    long DatabaseId,
    string Name);
