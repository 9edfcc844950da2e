using System.Text.Json.Serialization;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

/// <summary>
/// One or more log lines for any request. Subscribers filtered by <see cref="RequestId"/>
/// and optional <see cref="RunId"/>.
/// </summary>
/// <remarks>
/// Replaces <c>installer/requirements.md</c> §3.6.3 <c>request.log</c>.
/// </remarks>
[MessageType("RequestLog", Direction.ServerToBrowser)]
public sealed record RequestLog(
    Guid RequestId,
    Guid? RunId,
    IReadOnlyList<LogLine> Lines) : IMessage
{
    /// <summary>
    /// Lets System.Text.Json bind a payload that omits runId, defaulting it to null, while the
    /// public positional constructor keeps RunId as a required argument.
    /// </summary>
    [JsonConstructor]
    private RequestLog(Guid requestId, IReadOnlyList<LogLine> lines, Guid? runId = null)
        : this(requestId, runId, lines)
    {
    }
}
