using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>Summary of one run.</summary>
public sealed record RunSummary(Guid RunId, string Name, RunStatus Status, long? Rows = null);
