namespace VelleTia.Bridge.Tray.Presentation;

/// <summary>
/// The icon the tray draws.
/// </summary>
public enum TrayIconKind
{
    /// <summary>
    /// Ranked lowest by the presenter, below ServiceDown, Attention and Error.
    /// </summary>
    Connected,
    Attention,
    Error,
    ServiceDown
}

/// <summary>
/// Everything the tray needs to put on screen, as plain data: what the icon says,
/// what the menu states, and what to show after a click.
/// </summary>
public sealed record TrayView(
    TrayIconKind Icon,
    string Headline,
    string Tooltip,
    string? UpdateVersion,
    bool CanChange,
    string? BridgeVersion = null,
    bool UpdateIsOlder = false);

/// <summary>
/// One tunnel as the table presents it: the icon colour, the one-word status, and the
/// detail for the tip window.
/// </summary>
public sealed record TunnelStatus(
    string Text,
    TrayIconKind Kind,
    string? Detail = null);
