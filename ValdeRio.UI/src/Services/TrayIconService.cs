using System.Windows.Forms;
using Icon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;

namespace ValdeRio.UI.Services;

/// <summary>
/// The tray icon, a Windows Forms NotifyIcon: WPF has none of its own. It is made on the UI
/// thread with the main window, so its events arrive there too.
/// </summary>
public sealed class TrayIconService : ITrayIconService
{
    // Windows Forms refuses a tooltip longer than this.
    private const int MaxTooltipLength = 127;

    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();

    public event EventHandler? RestoreRequested;
    public event EventHandler? ExitRequested;

    public TrayIconService()
    {
        _menu.Items.Add("Open ValdeRio", null, (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _icon = new NotifyIcon { Icon = IconFor(TrayState.Idle), Text = "ValdeRio", ContextMenuStrip = _menu };
        _icon.DoubleClick += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Show(string tooltip, string? balloon)
    {
        _icon.Text = Fit(tooltip);
        _icon.Visible = true;
        if (!string.IsNullOrEmpty(balloon))
        {
            _icon.ShowBalloonTip(5000, "ValdeRio", balloon, ToolTipIcon.Info);
        }
    }

    public void SetState(TrayState state, string tooltip)
    {
        _icon.Icon = IconFor(state);
        _icon.Text = Fit(tooltip);
    }

    /// <summary>Removes the icon at once, rather than leaving it until the mouse passes over it.</summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    // Windows' own icons, one a state, so no image file has to ship. Not running is the one that
    // asks for the person (press Start), so it gets the warning sign.
    private static Icon IconFor(TrayState state) => state switch
    {
        TrayState.Active => SystemIcons.Application,
        TrayState.Busy => SystemIcons.Information,
        _ => SystemIcons.Warning,
    };

    private static string Fit(string tooltip) =>
        tooltip.Length <= MaxTooltipLength ? tooltip : tooltip[..(MaxTooltipLength - 3)] + "...";
}
