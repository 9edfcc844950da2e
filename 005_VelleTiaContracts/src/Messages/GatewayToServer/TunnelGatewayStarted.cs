using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.GatewayToServer;

/// <summary>
/// Gateway tells the server that the communications subsystem is accepting
/// work again after its own startup or restart sequence. This is distinct
/// from the web/API process startup and from individual service startup.
///
/// The server uses this to detect a new Comms subsystem generation so it can
/// mark the cached connection-set read model stale.
/// </summary>
[MessageType("TunnelGatewayStarted", Direction.GatewayToServer)]
public sealed record TunnelGatewayStarted(
    DateTimeOffset At) : IMessage;
