using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messaging;

/// <summary>The wire envelope around one typed message payload.</summary>
public sealed record Envelope<TPayload>(
    int V,
    string Type,
    Guid Id,
    long Seq,
    DateTimeOffset Ts,
    TPayload Payload) where TPayload : IMessage;

public static class Envelope
{
    /// <summary>The envelope format version written by this build.</summary>
    public const int Version = 1;

    /// <summary>Wraps a payload under its catalog type name; a null id gets a new one.</summary>
    public static Envelope<TPayload> Create<TPayload>(TPayload payload, long seq, Guid? id, DateTimeOffset ts)
        where TPayload : IMessage =>
        new(Version, MessageCatalog.TypeNameOf(payload.GetType()), id ?? Guid.NewGuid(), seq, ts, payload);
}
