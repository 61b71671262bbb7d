namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A thin framed track that fills with gold from the left, Value 0 to 1.
/// </summary>
sealed class ProgressStrip : ChromePanel
{
    double _value;

    public ProgressStrip()
    {
        Height = LogicalToDeviceUnits(10);
    }

    public double Value
    {
        get => _value;
        set
        {
            // Out-of-range values are clamped; NaN reads as empty.
            double clamped = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
            if (clamped == _value)
                return;
            _value = clamped;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var track = new SolidBrush(Color.FromArgb(200, 6, 2, 2)))
            g.FillRectangle(track, ClientRectangle);

        // The fill stays inside the one-pixel frame.
        var fill = new Rectangle(1, 1, (int)((Width - 2) * _value), Height - 2);
        if (fill.Width > 0)
        {
            using var gold = Theme.Vertical(fill, Theme.GoldLight, Theme.GoldDeep);
            g.FillRectangle(gold, fill);
        }

        using var frame = new Pen(Theme.Frame);
        g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
    }
}
