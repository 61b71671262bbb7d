namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A two-word section heading, the second word in gold, trailed by a fading gold rule.
/// </summary>
sealed class Heading : ChromePanel
{
    readonly string _first, _second;

    public Heading(string first, string second)
    {
        _first = first.ToUpperInvariant() + " ";
        _second = second.ToUpperInvariant();
        Height = LogicalToDeviceUnits(40);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        SizeF first = Theme.MeasureDisplayText(g, _first, Theme.Wordmark);
        SizeF second = Theme.MeasureDisplayText(g, _second, Theme.Wordmark);
        float y = (Height - first.Height) / 2;

        using (var parchment = new SolidBrush(Theme.Parchment))
            Theme.DrawDisplayText(g, _first, Theme.Wordmark, parchment, new PointF(0, y));
        using (var gold = new SolidBrush(Theme.Gold))
            Theme.DrawDisplayText(g, _second, Theme.Wordmark, gold, new PointF(first.Width, y));

        // The rule starts 16 units after the words and fades out towards the right edge.
        int start = (int)(first.Width + second.Width) + LogicalToDeviceUnits(16);
        if (start >= Width)
            return;
        var rule = new Rectangle(start, Height / 2, Width - start, 1);
        using var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(start - 1, 0, rule.Width + 2, Height), Theme.Alpha(Theme.Gold, 170), Theme.Alpha(Theme.Gold, 0),
            System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
        g.FillRectangle(fade, rule);
    }
}
