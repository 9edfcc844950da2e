using System.Diagnostics.CodeAnalysis;

namespace VelleTia.Bridge.Tunnels;

/// <summary>Why one direction of a pump finished.</summary>
[SuppressMessage("Naming", "CA1720:Identifiers should not contain type names", Justification = "The far end is a connection, like the client's.")]
public enum TunnelPumpEnd
{
    /// <summary>The target shut its end.</summary>
    TargetClosed,

    /// <summary>The client shut its end.</summary>
    ClientClosed,

    /// <summary>The tunnel was stopped from the outside.</summary>
    Stopped,

    /// <summary>Either side failed, or sent bytes that could not be forwarded.</summary>
    Broken,
}
