/*
 * Immutable record pairing a required script id with a required database id, both compared by
 * value.
 */
namespace VelleTia.Contracts.StepConfigs;

public sealed record SqlScriptConfig(long ScriptId, long DatabaseId);
