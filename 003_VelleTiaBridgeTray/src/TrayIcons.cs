using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// The tray's icons, drawn in code: a filled circle, one colour a state. Each is drawn once and kept until
/// the tray ends.
/// </summary>
internal sealed class TrayIcons : IDisposable
{
    private readonly Dictionary<TrayIconKind, Icon> _icons = new();

    public Icon For(TrayIconKind kind) =>
        _icons.TryGetValue(kind, out var icon) ? icon : _icons[kind] = Draw(ColorOf(kind), SystemInformation.SmallIconSize);

    /// <summary>The program's own icon, for windows: the same circle in the product's blue.</summary>
    public static Icon Application(Size size) => Draw(Color.SteelBlue, size);

    /// <summary>The colour of a state, also used for the window's connection light and tunnel column.</summary>
    public static Color ColorOf(TrayIconKind kind) => kind switch
    {
        TrayIconKind.Connected => Color.SeaGreen,
        TrayIconKind.Attention => Color.Orange,
        TrayIconKind.Error => Color.Firebrick,
        _ => Color.Gray,
    };

    public void Dispose()
    {
        foreach (var icon in _icons.Values)
        {
            icon.Dispose();
        }
        _icons.Clear();
    }

    private static Icon Draw(Color color, Size size)
    {
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var fill = new SolidBrush(color))
        using (var rim = new Pen(ControlPaint.Dark(color)))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(fill, 1, 1, size.Width - 3, size.Height - 3);
            graphics.DrawEllipse(rim, 1, 1, size.Width - 3, size.Height - 3);
        }
        // The icon borrows the handle rather than owning it; the few icons drawn live as long as the process.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
