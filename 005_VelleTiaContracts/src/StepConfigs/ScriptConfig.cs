/*
 * Immutable record naming a script id, where working dir, arguments and success exit codes default
 * to null.
 */
namespace VelleTia.Contracts.StepConfigs;

public sealed record ScriptConfig(
    long ScriptId,
    string? WorkingDir = null,
    IReadOnlyList<string>? Args = null,
    IReadOnlyList<int>? SuccessExitCodes = null
);
