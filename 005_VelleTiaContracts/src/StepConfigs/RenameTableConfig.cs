/*
 * Immutable record of an output id with old and new names, plus optional init-only OldSchema and
 * DataSourceId.
 */
namespace VelleTia.Contracts.StepConfigs;

public sealed record RenameTableConfig(
    long OutputId,
    string OldName,
    string NewName
)
{
    public string? OldSchema { get; init; }
    public long? DataSourceId { get; init; }
}
