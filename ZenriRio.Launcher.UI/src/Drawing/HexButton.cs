/*
 * Draws the main call-to-action button as a six-cornered plate with pointed ends. The Active flag
 * decides the style: when it is set, the plate is bright crimson with a gold rim and hovering
 * brightens it further. When it is clear, the plate is dark with a deep gold rim and muted text.
 * Setting Active, changing the text, and moving the mouse in or out all repaint.
 */
using System.Drawing.Drawing2D;

namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// The main call to action: a gold-rimmed crimson plate with pointed ends. It glows only while
/// Active (Play, Retry); otherwise it shows the current state, dimmed.
/// </summary>
sealed class HexButton : ChromePanel
{
    /// <summary>
    /// One static font is shared by every instance and is never disposed.
    /// </summary>
    static readonly Font Label = new(Theme.Wordmark.FontFamily, 12f, FontStyle.Bold);

    bool _active, _hover;

    public HexButton()
    {
        Size = new Size(LogicalToDeviceUnits(250), LogicalToDeviceUnits(64));
    }

    /// <summary>
    /// Changing Active also changes the cursor, so only an active button shows the hand.
    /// </summary>
    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            Cursor = value ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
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
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Hover is tracked even while inactive, but it only lights the plate when the button is
        // active.
        bool lit = _active && _hover;

        // Inset by half the rim so the 2-unit pen stays inside the control.
        float rim = LogicalToDeviceUnits(2), half = rim / 2, tip = LogicalToDeviceUnits(20);
        // For a 250 by 64 button at 96 DPI: rim = 2, half = 1, tip = 20, right = 249, bottom = 63
        // and middle = 32. The points are then (1,32), (20,1), (229,1), (249,32), (229,63) and
        // (20,63).
        float right = Width - half, bottom = Height - half, middle = Height / 2f;
        PointF[] plate =
        [
            new(half, middle), new(tip, half), new(right - tip, half),
            new(right, middle), new(right - tip, bottom), new(tip, bottom),
        ];

        // Both gradients span the whole client rectangle, so the colour ramp lines up with the
        // control's top and bottom and not with the polygon.
        using (var fill = _active
            ? Theme.Vertical(ClientRectangle, lit ? Theme.CrimsonBright : Theme.Crimson, Theme.CrimsonDeep)
            : Theme.Vertical(ClientRectangle, Theme.Blood, Theme.BloodDeep))
            g.FillPolygon(fill, plate);
        using (var pen = new Pen(_active ? (lit ? Theme.GoldLight : Theme.Gold) : Theme.GoldDeep, rim))
            g.DrawPolygon(pen, plate);

        // The label is measured with the same font it is drawn with, and then centred in both
        // directions.
        SizeF size = Theme.MeasureDisplayText(g, Text, Label);
        using var ink = new SolidBrush(_active ? Theme.GoldLight : Theme.Muted);
        Theme.DrawDisplayText(g, Text, Label, ink, new PointF((Width - size.Width) / 2, (Height - size.Height) / 2));
    }
}
