using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Bridge.Connection;

/// <summary>
/// The single writer of the control WebSocket: the one place sending outbound control messages.
/// Anything that wants to speak to the server sends through it.
/// </summary>
public interface IControlSender
{
    /// <summary>Serialise and send a typed message envelope.</summary>
    Task SendAsync<TPayload>(TPayload payload, CancellationToken cancellationToken)
        where TPayload : IMessage;

    /// <summary>Send a progress report for the Bridge's own update back to the server.</summary>
    Task SendProgressAsync(UpdateProgress progress, CancellationToken cancellationToken);

    /// <summary>Send everything already queued, in order, and wait until it has been taken.</summary>
    Task FlushAsync(CancellationToken cancellationToken);
}
