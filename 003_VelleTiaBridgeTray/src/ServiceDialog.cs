/*
 * Shows a modal editor for one service's alias, host, port and enabled flag, and hands the caller
 * a parsed ServiceInput through Result only after ServiceInput.TryParse accepts the fields. The
 * constructor fills the fields from an existing service, builds the layout, and then rescales the
 * fixed widths to device pixels once. OK runs Accept, which either shows the parse error and keeps
 * the dialog open or stores the result and closes with DialogResult.OK. Cancel closes with Result
 * still null.
 */
using System.Globalization;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// One service's name, destination, and enabled flag. When the destination is locked, the host and port
/// are shown read-only.
/// </summary>
internal sealed class ServiceDialog : Form
{
    private readonly TextBox _name = new() { Width = 260 };
    private readonly TextBox _host = new() { Width = 260 };
    private readonly TextBox _port = new() { Width = 80 };
    private readonly CheckBox _enabled = new() { Text = "Enabled (tunnels can reach this service)", AutoSize = true, Checked = true };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(360, 0) };
    private readonly Label _lockedNote = new()
    {
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Text = "The host and port cannot change: PelvoTor approved this tunnel for that destination. "
            + "To reach another host or port, add a new service.",
    };

    /// <summary>
    /// A null current leaves the fields empty and Enabled checked, which is the starting point for
    /// adding a service.
    /// </summary>
    public ServiceDialog(string title, ServiceInput? current, bool destinationLocked = false)
    {
        Text = title;
        Icon = TrayIcons.Application(SystemInformation.IconSize);
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        if (current is not null)
        {
            _name.Text = current.Name;
            _host.Text = current.Host;
            _port.Text = current.Port.ToString(CultureInfo.InvariantCulture);
            _enabled.Checked = current.Enabled;
        }
        if (destinationLocked)
        {
            // Read-only keeps the values visible and selectable, and TabStop false makes keyboard
            // focus move from the alias straight to the checkbox.
            _host.ReadOnly = true;
            _port.ReadOnly = true;
            _host.TabStop = false;
            _port.TabStop = false;
        }
        // OK has no DialogResult of its own, so the dialog closes only through Accept and a failed
        // parse leaves it open.
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();

        var form = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        form.Controls.Add(Caption("Alias:"), 0, 0);
        form.Controls.Add(_name, 1, 0);
        form.Controls.Add(Caption("Host or IP:"), 0, 1);
        form.Controls.Add(_host, 1, 1);
        form.Controls.Add(Caption("Port:"), 0, 2);
        form.Controls.Add(_port, 1, 2);
        // Cells are placed by explicit row, so the note goes to row 5 below the error label even
        // though it is added before rows 3 and 4.
        if (destinationLocked)
        {
            form.Controls.Add(_lockedNote, 1, 5);
        }
        form.Controls.Add(_enabled, 1, 3);
        form.Controls.Add(_error, 1, 4);

        // Runs after the controls are created, replacing the widths from the field initializers,
        // which were in logical pixels.
        ApplyDeviceSizes();

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        root.Controls.Add(form);
        root.Controls.Add(buttons);
        Controls.Add(root);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Null until Accept succeeds, so a cancelled or closed dialog yields no result.
    /// </summary>
    public ServiceInput? Result { get; private set; }

    // Specified in logical pixels and converted to device pixels for the current DPI.
#pragma warning disable WFO2003
    private void ApplyDeviceSizes()
    {
        _name.Width = LogicalToDeviceUnits(260);
        _host.Width = LogicalToDeviceUnits(260);
        _port.Width = LogicalToDeviceUnits(80);
        _error.MaximumSize = new Size(LogicalToDeviceUnits(360), 0);
        _lockedNote.MaximumSize = new Size(LogicalToDeviceUnits(360), 0);
    }
#pragma warning restore WFO2003

    /// <summary>
    /// Mono has neither Control.LogicalToDeviceUnits nor Form.OnDpiChanged (a type overriding it cannot
    /// load there), so the screen's DPI at construction scales the sizes and a later DPI change does not.
    /// </summary>
    private new int LogicalToDeviceUnits(int value)
    {
        // A Graphics for the null window handle reads the screen's DPI; at 144 DPI, 260 logical
        // pixels become 260 * 144 / 96 = 390.
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(value * screen.DpiX / 96);
    }

    /// <summary>
    /// The top padding of 6 lowers the caption so its text lines up with the text box beside it.
    /// </summary>
    internal static Label Caption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Padding = new Padding(0, 6, 0, 0),
    };

    private void Accept()
    {
        // TryParse does the checks on the raw text, including turning the port string into a
        // number; its message is shown under the fields.
        if (!ServiceInput.TryParse(_name.Text, _host.Text, _port.Text, _enabled.Checked, out var value, out var error))
        {
            _error.Text = error;
            return;
        }
        Result = value;
        DialogResult = DialogResult.OK;
        Close();
    }
}
