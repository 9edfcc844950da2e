using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

/// <summary>
/// Broad request-level state change. Browser always refetches the full request rather than
/// merging deltas — protects against drift on milestone events.
/// </summary>
/// <remarks>
/// Replaces <c>installer/requirements.md</c> §3.6.2 <c>request.updated</c>.
/// </remarks>
[MessageType("RequestUpdated", Direction.ServerToBrowser)]
public sealed record RequestUpdated(
    Guid RequestId,
    RequestStatus Status,
    IReadOnlyList<RunSummary> Runs) : IMessage;
