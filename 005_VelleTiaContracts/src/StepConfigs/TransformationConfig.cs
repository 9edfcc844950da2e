/*
 * Immutable record carrying a required output id and name, compared by value like other records.
 */
namespace VelleTia.Contracts.StepConfigs;

public sealed record TransformationConfig(long OutputId, string Name);
