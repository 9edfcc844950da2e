using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Local StepLog storage failed (full, no write permission); the step was aborted.</summary>
[MessageType("LocalLogFailed", Direction.AgentToServer)]
public sealed record LocalLogFailed(
    Guid RequestId,
    ErrorCode ErrorCode,
    string Message) : IMessage;
