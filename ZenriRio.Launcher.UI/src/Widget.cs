/*
 * Paints a framed panel with a crimson gradient header carrying its uppercased title over a dark
 * translucent body. The constructor sets Padding so children sit below the header, and
 * HeaderHeight feeds both that padding and the painting.
 */
namespace ZenriRio.Launcher.UI;

/// <summary>
/// A framed crimson-and-gold piece of chrome, shared by every widget on the
/// window so the panels read as one designed interface.
/// </summary>
sealed class Widget : ChromePanel
{
    public int HeaderHeight { get; }

    readonly string _title;

    public Widget(string title)
    {
        _title = title.ToUpperInvariant();
        HeaderHeight = LogicalToDeviceUnits(40);
        // Top padding is the header plus a 16 gap, so at 96 DPI children start 56 down, with 18 at
        // the sides and 16 at the bottom.
        Padding = new Padding(
            LogicalToDeviceUnits(18), HeaderHeight + LogicalToDeviceUnits(16),
            LogicalToDeviceUnits(18), LogicalToDeviceUnits(16));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle header = new(0, 0, Width, HeaderHeight);
        Rectangle body = new(0, HeaderHeight, Width, Height - HeaderHeight);

        // The body is a near-black fill at alpha 232 out of 255.
        using (var glass = new SolidBrush(Color.FromArgb(232, 16, 8, 8)))
            g.FillRectangle(glass, body);

        using (var plate = Theme.Vertical(header, Theme.Crimson, Theme.CrimsonDeep))
            g.FillRectangle(plate, header);
        using (var top = new Pen(Theme.Alpha(Theme.CrimsonBright, 200)))
            g.DrawLine(top, 0, 0, Width, 0);
        using (var foot = new Pen(Theme.Alpha(Theme.Gold, 110)))
            g.DrawLine(foot, 0, HeaderHeight - 1, Width, HeaderHeight - 1);

        // Width - 1 and Height - 1 keep the right and bottom frame edges inside the client area.
        using (var rule = new Pen(Theme.Frame))
            g.DrawRectangle(rule, 0, 0, Width - 1, Height - 1);

        SizeF size = Theme.MeasureDisplayText(g, _title, Theme.WidgetTitle);
        using var parchment = new SolidBrush(Theme.Parchment);
        // The title starts 16 from the left and is centred vertically within the header.
        Theme.DrawDisplayText(g, _title, Theme.WidgetTitle, parchment,
            new PointF(LogicalToDeviceUnits(16), (HeaderHeight - size.Height) / 2f));
    }
}
