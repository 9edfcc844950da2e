namespace VelleTia.Bridge.Tray.Presentation;

/// <summary>What one operation came to: whether it worked, and the line the footer shows for it.</summary>
public sealed record OperationOutcome(bool Succeeded, string Message);

/// <summary>
/// One line of the services grid, keyed by the service's identity key so a selection survives a refresh.
/// </summary>
public sealed record ServiceRow(
    Guid ServiceKey,
    string Name,
    string Destination,
    string Enabled,
    TunnelStatus Tunnel,
    string OpenSessions);

/// <summary>The window's connection light.</summary>
public enum ConnectionIndicator
{
    Disconnected,
    NotEnrolled,
    Connecting,
    Connected
}
