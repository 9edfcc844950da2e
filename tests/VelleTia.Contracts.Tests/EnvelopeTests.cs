/*
 * Wraps an Ack in an envelope, turns it into a raw envelope and checks that the type name is
 * recorded. Typed binding and binding through the message catalog must both give back the same
 * payload.
 */
using VelleTia.Contracts.Messages;
using VelleTia.Contracts.Messaging;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Tests;

public class EnvelopeTests
{
    [Fact]
    public void RawEnvelopeRoundTripsThroughTheCatalog()
    {
        var ack = new Ack(Guid.NewGuid());
        var raw = RawEnvelope.From(Envelope.Create(ack, 7, null, DateTimeOffset.UnixEpoch));

        Assert.Equal("Ack", raw.Type);
        Assert.Equal(ack, raw.Bind<Ack>().Payload);
        Assert.True(raw.TryBindPayload(out var payload));
        Assert.Equal(ack, payload);
    }
}
