using System.Text.Json.Serialization;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages;

/// <summary>
/// The generic receipt sent back once a message lands, echoing the received
/// envelope's Id in AckId.
/// </summary>
/// <param name="AckId">The Id of the envelope being acknowledged.</param>
/// <param name="Status">The outcome.</param>
/// <param name="Reason">Why processing failed; null on success.</param>
[MessageType("Ack", Direction.Bidirectional)]
public sealed record Ack(Guid AckId, AckStatus Status = AckStatus.Accepted, AckRejectionReason? Reason = null) : IMessage
{
    /// <summary>
    /// The outcome; omitted from the JSON when it has its default value.
    /// See <see cref="AckStatus"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public AckStatus Status { get; init; } = Status;

    /// <summary>
    /// Why the envelope was rejected; null on success.
    /// </summary>
    public AckRejectionReason? Reason { get; init; } = Reason;
}
