using ZenriRio.Launcher.Core;

namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A news item: picture on top, title and text beneath. A click anywhere opens its link.
/// </summary>
sealed class NewsCard : ChromePanel
{
    Image _image;
    string _title, _text = "", _url;
    bool _hover;

    public NewsCard(Image image, string title, string url)
    {
        _image = image;
        _title = title;
        _url = url;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The band under the picture: the title and two lines of text.
    /// </summary>
    public int TextAreaHeight => LogicalToDeviceUnits(84);

    /// <summary>
    /// A null image keeps the current one; a new one replaces it and is owned by the card.
    /// </summary>
    public void SetContent(string title, string text, Image? image, string link)
    {
        _title = title;
        _text = text;
        _url = link;
        if (image is not null)
        {
            _image.Dispose();
            _image = image;
        }
        Invalidate();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (!string.IsNullOrEmpty(_url))
            Browser.Open(_url);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int picture = Math.Max(0, Height - TextAreaHeight);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        Theme.DrawCover(g, _image, new Rectangle(0, 0, Width, picture));

        var band = new Rectangle(0, picture, Width, Height - picture);
        using (var glass = new SolidBrush(Color.FromArgb(236, 16, 8, 8)))
            g.FillRectangle(glass, band);
        using (var line = new Pen(Theme.Alpha(Theme.Gold, 140)))
            g.DrawLine(line, 0, picture, Width, picture);

        int pad = LogicalToDeviceUnits(12), title = LogicalToDeviceUnits(24);
        TextRenderer.DrawText(g, _title, Theme.BodyStrong, new Rectangle(pad, picture + pad, Width - 2 * pad, title),
            _hover ? Theme.GoldLight : Theme.Parchment, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _text, Theme.Small,
            new Rectangle(pad, picture + pad + title, Width - 2 * pad, band.Height - 2 * pad - title), Theme.Muted,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        using var frame = new Pen(_hover ? Theme.Gold : Theme.Frame);
        g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
    }

    protected override void Dispose(bool disposing)
    {
        // The picture belongs to the card and is released with it.
        if (disposing)
            _image.Dispose();
        base.Dispose(disposing);
    }
}
