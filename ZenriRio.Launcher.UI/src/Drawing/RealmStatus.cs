/*
 * Shows the realm's state as a coloured lamp with a soft halo and a status word, with a muted
 * caption line underneath. Setting State repaints the control; the caption is fixed at
 * construction.
 */
namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// The realm's state as a coloured light and a word, over a caption line naming the builds.
/// </summary>
sealed class RealmStatus : ChromePanel
{
    readonly string _caption;
    RealmState _state;

    public RealmStatus(string caption)
    {
        _caption = caption;
        Height = LogicalToDeviceUnits(44);
    }

    public RealmState State
    {
        get => _state;
        set
        {
            _state = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Any state other than Online or Offline, including the default value, shows the gold
        // CHECKING… lamp.
        var (word, light) = _state switch
        {
            RealmState.Online => ("ONLINE", Color.FromArgb(104, 200, 96)),
            RealmState.Offline => ("OFFLINE", Theme.CrimsonBright),
            _ => ("CHECKING…", Theme.Gold),
        };

        // At 96 DPI, dot = 10 and line = 22. The lamp is drawn at (3,6) with size 10, and the halo
        // at (0,3) with size 16, which leaves 3 pixels of halo on each side. These 3-pixel offsets
        // are not DPI-scaled.
        int dot = LogicalToDeviceUnits(10), line = LogicalToDeviceUnits(22);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var halo = new SolidBrush(Theme.Alpha(light, 70)))
            g.FillEllipse(halo, 0, (line - dot) / 2 - 3, dot + 6, dot + 6);
        using (var lamp = new SolidBrush(light))
            g.FillEllipse(lamp, 3, (line - dot) / 2, dot, dot);

        // The status word starts 14 logical units after the lamp and is vertically centred within
        // the first line.
        TextRenderer.DrawText(g, word, Theme.BodyStrong, new Rectangle(dot + LogicalToDeviceUnits(14), 0, Width, line),
            Theme.Parchment, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        // The caption fills everything below the first line; EndEllipsis cuts a caption that is
        // too long with "…".
        TextRenderer.DrawText(g, _caption, Theme.Small, new Rectangle(0, line, Width, Height - line), Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
