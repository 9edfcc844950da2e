/*
 * Tells the agent to cancel run RunId, giving a reason and, optionally, the requesting user's id.
 */
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

[MessageType("CancelStep", Direction.ServerToAgent)]
public sealed record CancelStep(
    Guid RunId,
    CancelReason Reason,
    int? RequestedByUserId = null) : IMessage;
