namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// The dark plate along the bottom of the window that carries status, progress, options and the
/// main button.
/// </summary>
sealed class CommandBar : ChromePanel
{
    public CommandBar()
    {
        Dock = DockStyle.Bottom;
        // MainForm's rows run from 22 to 100, leaving 20 below the last one.
        Height = LogicalToDeviceUnits(120);
    }

    /// <summary>
    /// Painted as background, so the see-through labels on the bar show the plate behind them.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var plate = Theme.Vertical(ClientRectangle, Color.FromArgb(30, 10, 10), Color.FromArgb(10, 4, 4)))
            g.FillRectangle(plate, ClientRectangle);
        using (var shade = new Pen(Color.FromArgb(220, 0, 0, 0)))
            g.DrawLine(shade, 0, 0, Width, 0);
        using (var line = new Pen(Theme.Alpha(Theme.Gold, 150)))
            g.DrawLine(line, 0, 1, Width, 1);
    }
}
