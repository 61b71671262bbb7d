/*
 * Draws a docked top bar with a shield image, a gradient wordmark, a row of text links and three
 * window buttons, and turns clicks on them into window actions or Browser.Open calls. The
 * constructor builds one HotItem list that layout, hit testing, hover tracking and painting all
 * walk. Lay fills in each item's Bounds once a handle exists, and hit tests and painting read
 * those bounds. Mouse handlers track a hovered item and a pressed item, and an action fires only
 * when the release lands inside the item that was pressed.
 */
using ZenriRio.Launcher.Core;

namespace ZenriRio.Launcher.UI;

/// <summary>
/// Custom title bar with the ZENRIRIO wordmark, gold social links, and
/// minimize / maximize / close buttons that drive the real window.
/// </summary>
sealed class TitleBar : ChromePanel
{
    /// <summary>
    /// Win32 non-client hit-test message, and the answer that marks a point as client area.
    /// </summary>
    const int WM_NCHITTEST = 0x84;
    const int HTCLIENT = 1;

    /// <summary>
    /// None marks a text link; the other values mark window buttons, and layout, painting and click
    /// handling all branch on this.
    /// </summary>
    enum Glyph { None, Minimize, Maximize, Close }

    /// <summary>
    /// Links fill Text and Url, window buttons fill Glyph; Bounds stays empty until Lay runs.
    /// </summary>
    sealed class HotItem
    {
        public string Text;
        public string Url;
        public Glyph Glyph;
        public Rectangle Bounds;
    }

    readonly Image _shield;
    readonly List<HotItem> _items = new();
    /// <summary>
    /// Both hold references into _items and are compared by identity; _pressed is armed on left
    /// mouse down.
    /// </summary>
    HotItem? _hover;
    HotItem? _pressed;

    public TitleBar((string label, string url)[] links)
    {
        _shield = Theme.LoadImage("shield.png");
        Dock = DockStyle.Top;
        Height = LogicalToDeviceUnits(58);

        // Links go first in the given order, then the buttons left to right; Lay reverses the
        // buttons so Close lands at the far right.
        foreach (var (label, url) in links)
            _items.Add(new HotItem { Text = label.ToUpperInvariant(), Url = url });
        _items.Add(new HotItem { Glyph = Glyph.Minimize });
        _items.Add(new HotItem { Glyph = Glyph.Maximize });
        _items.Add(new HotItem { Glyph = Glyph.Close });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Forces a layout once a handle exists, because OnLayout skips Lay before that and Lay
        // needs CreateGraphics.
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (!IsHandleCreated)
            return;
        Lay();
    }

    /// <summary>
    /// Positions every title-bar control.
    /// </summary>
    void Lay()
    {
        using var graphics = CreateGraphics();

        // Links start right of the wordmark: the same 66 offset OnPaint draws it at, plus its
        // measured width, plus a 40 gap. At 96 DPI with a 150-wide wordmark, x = 66 + 150 + 40 =
        // 256.
        int x = LogicalToDeviceUnits(66) + (int)Theme
            .MeasureDisplayText(graphics, "ZENRIRIO", Theme.Wordmark).Width
            + LogicalToDeviceUnits(40);

        int pad = LogicalToDeviceUnits(26);
        foreach (var item in _items.Where(i => i.Glyph == Glyph.None))
        {
            var size = TextRenderer.MeasureText(graphics, item.Text, Theme.Caps);
            // Each box reaches half the padding past both sides of its text and spans the full bar
            // height. With text width 60 and pad 26, the box starts at x - 13 and is 86 wide, x
            // then advances by 86, so neighbouring boxes touch.
            item.Bounds = new Rectangle(x - pad / 2, 0, size.Width + pad, Height);
            x += size.Width + pad;
        }

        int btn = LogicalToDeviceUnits(46);
        int glyph = LogicalToDeviceUnits(40);
        int right = Width - LogicalToDeviceUnits(8);
        // With Width 1000 at 96 DPI, right starts at 992, giving Close at 946, Maximize at 900 and
        // Minimize at 854, each 46 wide and 40 tall with top (58 - 40) / 2 = 9.
        foreach (var item in _items.Where(i => i.Glyph != Glyph.None).Reverse())
        {
            right -= btn;
            item.Bounds = new Rectangle(right, (Height - glyph) / 2, btn, glyph);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The hit test is handled here only when ChromeForm.PassHitToForm returns false.
        if (m.Msg == WM_NCHITTEST && !ChromeForm.PassHitToForm(this, ref m))
        {
            // LParam packs screen x in the low 16 bits and y in the high 16 bits; the short casts
            // keep the sign for monitors left of or above the primary one.
            Point screen = new((short)(long)m.LParam, (short)((long)m.LParam >> 16));
            Point client = PointToClient(screen);

            // Points over any link or button report HTCLIENT so this control receives their mouse
            // messages; every other point goes to ChromeForm.MakeTransparentToHits.
            if (_items.Any(i => i.Bounds.Contains(client)))
            {
                m.Result = new IntPtr(HTCLIENT);
                return;
            }
            ChromeForm.MakeTransparentToHits(ref m);
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(_items.FirstOrDefault(i => i.Bounds.Contains(e.Location)));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving the bar drops any press, so a button held while the pointer leaves triggers
        // nothing on release.
        _pressed = null;
        SetHover(null);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button arms a press, and only on the item already hovered.
        _pressed = e.Button == MouseButtons.Left ? _hover : null;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _pressed;
        _pressed = null;
        Invalidate();

        // Dragging off the pressed item before release cancels the action.
        if (pressed is null || !pressed.Bounds.Contains(e.Location))
            return;
        // When the bar is not hosted in a ChromeForm, this returns before the switch, so link
        // clicks do nothing either.
        if (FindForm() is not ChromeForm form)
            return;

        switch (pressed.Glyph)
        {
            case Glyph.Minimize:
                form.WindowState = FormWindowState.Minimized;
                break;
            case Glyph.Maximize:
                form.ToggleMaximize();
                break;
            case Glyph.Close:
                form.Close();
                break;
            default:
                // Reached only for links, the items that carry a Url.
                Browser.Open(pressed.Url);
                break;
        }
    }

    void SetHover(HotItem? item)
    {
        // OnMouseMove fires on every movement, so this skips the repaint while the hovered item
        // stays the same.
        if (item == _hover)
            return;
        _hover = item;
        Cursor = item is not null && item.Glyph == Glyph.None ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle area = ClientRectangle;

        using (var bar = Theme.Vertical(area, Theme.Blood, Theme.BloodDeep))
            g.FillRectangle(bar, area);

        // Two bottom rules: a translucent gold line at Height - 2 and a near-black shade at Height
        // - 1.
        using (var line = new Pen(Theme.Alpha(Theme.Gold, 150)))
            g.DrawLine(line, 0, Height - 2, Width, Height - 2);
        using (var shade = new Pen(Color.FromArgb(220, 0, 0, 0)))
            g.DrawLine(shade, 0, Height - 1, Width, Height - 1);

        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        int shieldHeight = LogicalToDeviceUnits(42);
        // Shield is 42 tall with width kept to the image's aspect ratio by integer division; a 100
        // by 120 image gives 42 * 100 / 120 = 35.
        g.DrawImage(_shield, new Rectangle(LogicalToDeviceUnits(14),
            (Height - shieldHeight) / 2 - 1, shieldHeight * _shield.Width / _shield.Height, shieldHeight));

        SizeF wordSize = Theme.MeasureDisplayText(g, "ZENRIRIO", Theme.Wordmark);
        // Uses the same 66 offset Lay measures from; changing one without the other misplaces the
        // links.
        PointF word = new(LogicalToDeviceUnits(66), (Height - wordSize.Height) / 2f);
        using (var gold = new System.Drawing.Drawing2D.LinearGradientBrush(
            new RectangleF(word, wordSize), Theme.GoldLight, Theme.GoldDeep,
            System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
            Theme.DrawDisplayText(g, "ZENRIRIO", Theme.Wordmark, gold, word);
        }

        foreach (var item in _items)
        {
            if (item.Glyph == Glyph.None)
                DrawLink(g, item);
            else
                DrawWindowButton(g, item);
        }
    }

    void DrawLink(Graphics g, HotItem item)
    {
        bool lit = item == _hover;
        TextRenderer.DrawText(g, item.Text, Theme.Caps, item.Bounds,
            lit ? Theme.Gold : Theme.Alpha(Theme.Parchment, 230),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (!lit)
            return;

        // The inset equals half of Lay's 26 padding, so the underline runs roughly under the text
        // alone.
        int inset = LogicalToDeviceUnits(13);
        using var underline = new Pen(Theme.Gold, LogicalToDeviceUnits(2));
        int y = Height - LogicalToDeviceUnits(12);
        g.DrawLine(underline, item.Bounds.Left + inset, y, item.Bounds.Right - inset, y);
    }

    void DrawWindowButton(Graphics g, HotItem item)
    {
        bool lit = item == _hover;
        if (lit)
        {
            // Close lights crimson on hover; minimize and maximize get a faint translucent warm
            // tint.
            using var fill = new SolidBrush(item.Glyph == Glyph.Close
                ? Theme.CrimsonBright : Color.FromArgb(40, 255, 220, 180));
            g.FillRectangle(fill, item.Bounds);
        }

        int cx = item.Bounds.Left + item.Bounds.Width / 2;
        int cy = item.Bounds.Top + item.Bounds.Height / 2;
        int reach = LogicalToDeviceUnits(5);
        // Pen width is kept at least 1 pixel.
        using var mark = new Pen(lit ? Color.White : Theme.Parchment,
            Math.Max(1, LogicalToDeviceUnits(1)));

        switch (item.Glyph)
        {
            case Glyph.Minimize:
                // Smoothing is turned off for axis-aligned strokes so they land on whole pixels;
                // Close turns it on for its diagonals.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.DrawLine(mark, cx - reach, cy, cx + reach, cy);
                break;

            case Glyph.Maximize:
                // When maximized, draws a restore icon: a front square shifted down by offset and
                // a partial back square above and right. With reach 5 and offset 2, the front
                // square sits at (cx - 5, cy - 3) sized 8 by 8, and the polyline runs (cx - 3, cy
                // - 3), (cx - 3, cy - 5), (cx + 5, cy - 5), (cx + 5, cy + 3), (cx + 3, cy + 3).
                if (FindForm()?.WindowState == FormWindowState.Maximized)
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    int offset = LogicalToDeviceUnits(2);
                    g.DrawRectangle(mark, cx - reach, cy - reach + offset, 2 * reach - offset, 2 * reach - offset);
                    g.DrawLines(mark, new[]
                    {
                        new Point(cx - reach + offset, cy - reach + offset),
                        new Point(cx - reach + offset, cy - reach),
                        new Point(cx + reach, cy - reach),
                        new Point(cx + reach, cy + reach - offset),
                        new Point(cx + reach - offset, cy + reach - offset),
                    });
                }
                else
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.DrawRectangle(mark, cx - reach, cy - reach, 2 * reach, 2 * reach);
                }
                break;

            case Glyph.Close:
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawLine(mark, cx - reach, cy - reach, cx + reach, cy + reach);
                g.DrawLine(mark, cx - reach, cy + reach, cx + reach, cy - reach);
                break;
        }
        // Restores antialiasing because OnPaint reuses this Graphics for the remaining items.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    }

    protected override void Dispose(bool disposing)
    {
        // The shield image belongs to this control and is released only on explicit disposal.
        if (disposing)
            _shield.Dispose();
        base.Dispose(disposing);
    }
}
