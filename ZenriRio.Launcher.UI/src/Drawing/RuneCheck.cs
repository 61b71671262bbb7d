namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A check box drawn as a small gold-rimmed square with a diamond rune for the tick. It sizes
/// itself to its caption, and a click anywhere on it toggles it.
/// </summary>
sealed class RuneCheck : ChromePanel
{
    bool _checked;

    public RuneCheck(string text, bool @checked)
    {
        Text = text;
        _checked = @checked;
        Cursor = Cursors.Hand;
        // Each click toggles, however quickly it follows the last.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Size = new Size(Box + Gap + TextRenderer.MeasureText(text, Theme.Small).Width, LogicalToDeviceUnits(20));
    }

    int Box => LogicalToDeviceUnits(14);
    int Gap => LogicalToDeviceUnits(8);

    public bool Checked
    {
        get => _checked;
        set
        {
            _checked = value;
            Invalidate();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var box = new Rectangle(0, (Height - Box) / 2, Box, Box);
        using (var well = new SolidBrush(Color.FromArgb(24, 10, 10)))
            g.FillRectangle(well, box);
        using (var rim = new Pen(Theme.GoldDeep))
            g.DrawRectangle(rim, box);

        if (_checked)
        {
            // The diamond's points sit 3 units inside the box.
            float cx = box.X + Box / 2f, cy = box.Y + Box / 2f, r = Box / 2f - LogicalToDeviceUnits(3);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var gold = new SolidBrush(Theme.Gold);
            g.FillPolygon(gold, new[] { new PointF(cx, cy - r), new PointF(cx + r, cy), new PointF(cx, cy + r), new PointF(cx - r, cy) });
        }

        TextRenderer.DrawText(g, Text, Theme.Small, new Rectangle(Box + Gap, 0, Width - Box - Gap, Height),
            Theme.Parchment, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
