using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messaging;

/// <summary>
/// The wire-level envelope with its payload left as raw, unsubstituted JSON. This
/// is a consumer-side convenience: it lets the Server and the Unity adapter share
/// one envelope shape (the property names are identical) without pulling
/// <see cref="Envelope{TPayload}"/>'s <see cref="IMessage"/> constraint into the
/// shared wire format.
///
/// A receiver matches the envelope by type, then calls <see cref="Bind{TPayload}"/>
/// to bind the payload the envelope declared.
/// </summary>
public sealed record RawEnvelope(
    int V,
    string Type,
    Guid Id,
    long Seq,
    DateTimeOffset Ts,
    JsonElement Payload)
{
    /// <summary>
    /// Wraps a typed <see cref="Envelope{TPayload}"/> as a raw envelope, serializing
    /// its <see cref="IMessage"/> payload to a JSON element.
    /// </summary>
    public static RawEnvelope From<TPayload>(Envelope<TPayload> envelope)
        where TPayload : IMessage
    {
        // Serializing with the same options Bind uses keeps naming and converters symmetric, so
        // From followed by Bind round-trips the payload.
        var payload = JsonSerializer.SerializeToElement(envelope.Payload, NowContractsJson.Options);
        return new RawEnvelope(envelope.V, envelope.Type, envelope.Id, envelope.Seq, envelope.Ts, payload);
    }

    /// <summary>
    /// The concrete payload type this envelope declares, resolved from the catalog -
    /// or null if the type name is unknown (a message type this build does not ship).
    /// It backs the receiving client's generic payload dispatch.
    /// </summary>
    [JsonIgnore]
    public Type? PayloadType => MessageCatalog.TryResolve(Type, out var messageType) ? messageType : null;

    /// <summary>
    /// Binds the payload as a concrete, strongly-typed <see cref="IMessage"/>,
    /// deserializing it with the contracts' JSON options.
    ///
    /// <typeparamref name="TPayload"/> must match this envelope's <see cref="Type"/>;
    /// a mismatch is a programming error (the wrong envelope was bound), not a
    /// recoverable condition, so this throws.
    /// </summary>
    public Envelope<TPayload> Bind<TPayload>() where TPayload : IMessage
    {
        var expected = MessageCatalog.TypeNameOf<TPayload>();
        // Ordinal comparison: type names must match exactly, case included, so "ack" never binds
        // as "Ack".
        if (!string.Equals(Type, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Envelope {Id} carries type '{Type}', not '{expected}'.");
        }

        // A JSON null payload deserializes to null, which would break the non-null payload of the
        // typed envelope, so it throws like a type mismatch.
        TPayload payload = JsonSerializer.Deserialize<TPayload>(Payload, NowContractsJson.Options)
            ?? throw new InvalidOperationException($"Envelope {Id} has a null '{expected}' payload.");

        return new Envelope<TPayload>(V, Type, Id, Seq, Ts, payload);
    }

    /// <summary>
    /// Binds the payload without committing to a statically known
    /// payload type, for the common client path that dispatches on
    /// whatever payload type the envelope happens to carry.
    ///
    /// Returns true and sets <paramref name="payload"/> when the concrete type is
    /// known and the payload deserializes to it. Returns false when the payload
    /// cannot be bound (an unknown type name, or invalid JSON for that type).
    /// </summary>
    public bool TryBindPayload(out IMessage? payload)
    {
        // The out parameter must be assigned on every path, including the early false returns.
        payload = null;
        // An unknown type name is expected from newer senders and returns false instead of
        // throwing; PayloadType performs the catalog lookup.
        if (PayloadType is not { } messageType)
        {
            return false;
        }

        try
        {
            // Deserialize can return null for a JSON null literal, and "as IMessage" also yields
            // null if the catalog type is not an IMessage; either way the bind fails without
            // throwing.
            payload = JsonSerializer.Deserialize(Payload, messageType, NowContractsJson.Options) as IMessage;
        }
        catch (JsonException)
        {
            // The payload does not fit this envelope's declared type: a
            // recoverable mismatch, reported as a failed bind.
            return false;
        }

        // A payload is only reported as bound when it is non-null, so callers can use it without a
        // further null check.
        return payload is not null;
    }
}
