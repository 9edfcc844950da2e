using VelleTia.Bridge.State;

namespace VelleTia.Bridge.Identity;

/// <summary>
/// The outcome of asking the cloud "what is my account and which organisation does my
/// enrollment belong to?".
/// <para>
/// A resolution that carries a <c>Session</c> is handed to <see cref="BridgeService"/> to
/// connect with; otherwise the Bridge reports the state it is waiting in.
/// </para>
/// </summary>
public sealed record SessionResolution(
    BridgeSession? Session, BridgeConnectionState State, string? Detail)
{
    /// <summary>The Bridge may connect: the account and its organisation are known.</summary>
    public static SessionResolution Ready(BridgeSession session) =>
        new(session, BridgeConnectionState.Connecting, null);

    /// <summary>The Bridge cannot connect yet, and <paramref name="state"/> names why.</summary>
    public static SessionResolution Waiting(BridgeConnectionState state, string? detail) =>
        new(null, state, detail);
}
