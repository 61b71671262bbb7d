namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A small caption over a dark framed text box; the frame turns gold while the box has focus.
/// </summary>
sealed class FieldBox : ChromePanel
{
    static readonly Color Well = Color.FromArgb(24, 10, 10);

    readonly string _label;

    public TextBox Input { get; }

    public FieldBox(string label, bool password = false)
    {
        _label = label.ToUpperInvariant();
        Input = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = Well, ForeColor = Theme.Parchment, Font = Theme.Body,
            UseSystemPasswordChar = password,
        };
        Input.Enter += (_, _) => Invalidate();
        Input.Leave += (_, _) => Invalidate();
        Controls.Add(Input);
        // Set last: resizing lays out Input, which must exist by then.
        Height = LogicalToDeviceUnits(40);
    }

    /// <summary>
    /// The frame starts below the caption.
    /// </summary>
    int BoxTop => LogicalToDeviceUnits(16);

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = LogicalToDeviceUnits(8);
        Input.SetBounds(pad, BoxTop + (Height - BoxTop - Input.Height) / 2, Math.Max(0, Width - 2 * pad), Input.Height);
    }

    /// <summary>
    /// A press on the frame around the text box still puts the caret in it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Input.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        TextRenderer.DrawText(g, _label, Theme.Caps, Point.Empty, Theme.Muted, TextFormatFlags.NoPrefix);

        var box = new Rectangle(0, BoxTop, Width - 1, Height - BoxTop - 1);
        using (var well = new SolidBrush(Well))
            g.FillRectangle(well, box);
        using var frame = new Pen(Input.Focused ? Theme.Gold : Theme.Frame);
        g.DrawRectangle(frame, box);
    }
}
