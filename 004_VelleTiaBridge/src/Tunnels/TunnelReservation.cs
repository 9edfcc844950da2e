namespace VelleTia.Bridge.Tunnels;

/// <summary>What happened when a tunnel was asked to be set up.</summary>
public enum TunnelReservation
{
    /// <summary>Reserved; the tunnel will connect.</summary>
    Reserved,

    /// <summary>A tunnel with that id is already running.</summary>
    Duplicate,

    /// <summary>The computer's limit on open tunnels is reached.</summary>
    Full,
}
