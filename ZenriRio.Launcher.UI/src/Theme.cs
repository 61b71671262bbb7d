using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace ZenriRio.Launcher.UI;

/// <summary>
/// The launcher's look in one place: a dark crimson-and-gold palette, its fonts, and the drawing
/// helpers the chrome shares.
/// </summary>
static class Theme
{
    public static readonly Color Ink = Color.FromArgb(14, 7, 7);
    public static readonly Color Parchment = Color.FromArgb(236, 222, 196);
    public static readonly Color Muted = Color.FromArgb(168, 148, 122);
    public static readonly Color Gold = Color.FromArgb(212, 172, 88);
    public static readonly Color GoldLight = Color.FromArgb(244, 218, 142);
    public static readonly Color GoldDeep = Color.FromArgb(150, 112, 44);
    public static readonly Color Crimson = Color.FromArgb(128, 20, 26);
    public static readonly Color CrimsonDeep = Color.FromArgb(72, 10, 14);
    public static readonly Color CrimsonBright = Color.FromArgb(186, 34, 42);
    public static readonly Color Blood = Color.FromArgb(58, 10, 12);
    public static readonly Color BloodDeep = Color.FromArgb(26, 5, 6);
    public static readonly Color Frame = Color.FromArgb(110, 80, 44);
    public static readonly Color ErrorText = Color.FromArgb(255, 122, 110);

    // Windows' faces first; elsewhere (Mono) the generic families, no font files shipped.
    static readonly FontFamily Serif = Pick("Georgia", FontFamily.GenericSerif);
    static readonly FontFamily Sans = Pick("Segoe UI", FontFamily.GenericSansSerif);

    public static readonly Font Body = new(Sans, 10f);
    public static readonly Font BodyStrong = new(Sans, 10f, FontStyle.Bold);
    public static readonly Font Small = new(Sans, 8.5f);
    public static readonly Font Caps = new(Sans, 8.5f, FontStyle.Bold);
    public static readonly Font WidgetTitle = new(Serif, 11f, FontStyle.Bold);
    public static readonly Font Wordmark = new(Serif, 19f, FontStyle.Bold);

    /// <summary>
    /// Display text is set one glyph at a time with open letter spacing; this format keeps GDI+
    /// from padding each glyph, and counts spaces.
    /// </summary>
    static readonly StringFormat Glyph = new(StringFormat.GenericTypographic)
    {
        FormatFlags = StringFormat.GenericTypographic.FormatFlags | StringFormatFlags.MeasureTrailingSpaces,
    };

    /// <summary>
    /// The screen's pixels per inch, read once; 96 is one pixel per logical unit.
    /// </summary>
    static readonly float Dpi = ScreenDpi();

    static FontFamily Pick(string name, FontFamily fallback)
        => FontFamily.Families.FirstOrDefault(f => f.Name == name) ?? fallback;

    static float ScreenDpi()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX;
    }

    /// <summary>
    /// Logical units (96 per inch) to pixels, as Control.LogicalToDeviceUnits does.
    /// </summary>
    public static int Scale(int value) => (int)Math.Round(value * Dpi / 96f);

    public static Color Alpha(Color color, int alpha) => Color.FromArgb(alpha, color);

    /// <summary>
    /// A top-to-bottom gradient. The brush rectangle overhangs by a pixel above and below, so GDI+'s
    /// wrapping shows no seam, and is never empty, which would throw.
    /// </summary>
    public static LinearGradientBrush Vertical(Rectangle area, Color top, Color bottom)
        => new(new Rectangle(area.X, area.Y - 1, Math.Max(1, area.Width), Math.Max(1, area.Height) + 2),
            top, bottom, LinearGradientMode.Vertical);

    /// <summary>
    /// An image embedded under its file name, copied so no stream stays open.
    /// </summary>
    public static Image LoadImage(string name)
    {
        using var stream = typeof(Theme).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Image not embedded.", name);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>
    /// Fills bounds with the image scaled to cover it; the overflow is cropped evenly from both
    /// sides. For example, a 200×100 image in a 100×100 box loses 50 columns on each side.
    /// </summary>
    public static void DrawCover(Graphics g, Image image, Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        float scale = Math.Max((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
        float width = bounds.Width / scale, height = bounds.Height / scale;
        // Mirrored tiling keeps the smoothed border from fading into transparency.
        using var edges = new ImageAttributes();
        edges.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(image, bounds, (image.Width - width) / 2, (image.Height - height) / 2, width, height,
            GraphicsUnit.Pixel, edges);
    }

    public static SizeF MeasureDisplayText(Graphics g, string text, Font font)
        => SetDisplayText(g, text, font, null, PointF.Empty);

    public static void DrawDisplayText(Graphics g, string text, Font font, Brush brush, PointF at)
        => SetDisplayText(g, text, font, brush, at);

    /// <summary>
    /// Walks the text glyph by glyph, drawing when a brush is given, and returns its size. The
    /// spacing is a tenth of the line height, so measuring and drawing always agree.
    /// </summary>
    static SizeF SetDisplayText(Graphics g, string text, Font font, Brush? brush, PointF at)
    {
        var hint = g.TextRenderingHint;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        float height = font.GetHeight(g), tracking = height / 10, x = at.X;
        foreach (char c in text)
        {
            string glyph = c.ToString();
            if (brush is not null)
                g.DrawString(glyph, font, brush, x, at.Y, Glyph);
            x += g.MeasureString(glyph, font, PointF.Empty, Glyph).Width + tracking;
        }
        g.TextRenderingHint = hint;
        return new SizeF(Math.Max(0, x - at.X - tracking), height);
    }
}
