namespace VelleTia.Contracts.Enums;

/// <summary>Stable error taxonomy. Persisted enum is the source of truth; additions need a new value appended, never a renumbering.</summary>
public enum ErrorCode
{
    /// <summary>
    /// Values are explicit and persisted; reusing or renumbering one changes the meaning of stored
    /// rows.
    /// </summary>
    ConsentRevoked = 1,
    NeedsReconsent = 2,
    CredentialExpired = 3,
    Throttled = 4,
    SourceError = 5,
    TargetError = 6,
    /// <summary>
    /// The agent went away mid-run, which is distinct from NoAgent, where none was available to
    /// start it.
    /// </summary>
    AgentLost = 7,
    CancelledByTimeout = 8,
    CancelledByUser = 9,
    NoAgent = 10,
    ScriptExitCode = 11,
    InterpreterNotFound = 12,
    WorkingDirectoryNotFound = 13,
    InvalidStepConfig = 14,
    UnsupportedRunType = 15,
    AgentError = 16,
    InterruptedByRestart = 17,
    /// <summary>The source could not be reached at all: the server is off, the hostname does not resolve, or the connection was refused.</summary>
    SourceUnreachable = 18,
    /// <summary>The agent refused to open the path: the target is not on its allowed list, or routing to it is disabled. Distinct from the target being merely unreachable, because the two have opposite fixes.</summary>
    TunnelTargetBlocked = 19,
    /// <summary>The run exceeded its memory budget and was killed so the agent would stay up.</summary>
    MemoryLimitExceeded = 20,
    /// <summary>The tunnel target did not answer: unreachable or timed out, as opposed to refused.</summary>
    TunnelTargetUnreachable = 21
}
