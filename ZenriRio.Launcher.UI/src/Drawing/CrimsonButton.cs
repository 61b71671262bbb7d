/*
 * Paints its own button instead of using a system one: the plate, rim and text colours are picked
 * on every paint from three inputs, which are the hover flag, Enabled, and the secondary style
 * fixed at construction. Each handler that changes one of those inputs calls Invalidate, so the
 * change shows on the next paint.
 */
namespace ZenriRio.Launcher.UI.Drawing;

/// <summary>
/// A painted push button: a crimson plate for actions, a dark plate for secondary ones. A disabled
/// button greys out and ignores the mouse.
/// </summary>
sealed class CrimsonButton : ChromePanel
{
    /// <summary>
    /// Fixed at construction. No property changes it later, so a button keeps its crimson or dark
    /// style for life.
    /// </summary>
    readonly bool _secondary;
    bool _hover;

    public CrimsonButton(string text, bool secondary = false)
    {
        Text = text;
        _secondary = secondary;
        Cursor = Cursors.Hand;
        // The 112 by 34 size is given in logical units and scaled to the current DPI, so the
        // button keeps its proportions on high-DPI screens.
        Size = new Size(LogicalToDeviceUnits(112), LogicalToDeviceUnits(34));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // The hand cursor only appears while the button can be clicked.
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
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
        // The hover highlight also needs Enabled, so a disabled button under the mouse stays grey.
        bool lit = _hover && Enabled;
        // The disabled case is tested first and overrides the secondary style. Each tuple is the
        // top and bottom colour of the vertical gradient.
        var (top, bottom) = !Enabled ? (Color.FromArgb(46, 36, 34), Color.FromArgb(28, 22, 21))
            : _secondary ? (lit ? Theme.Crimson : Theme.Blood, Theme.BloodDeep)
            : (lit ? Theme.CrimsonBright : Theme.Crimson, Theme.CrimsonDeep);

        using (var plate = Theme.Vertical(ClientRectangle, top, bottom))
            g.FillRectangle(plate, ClientRectangle);
        // The rim is drawn at Width - 1 and Height - 1 so that a one-pixel pen stays inside the
        // client area on the right and bottom edges.
        using (var rim = new Pen(!Enabled ? Theme.Alpha(Theme.Frame, 120) : lit ? Theme.Gold : _secondary ? Theme.Frame : Theme.GoldDeep))
            g.DrawRectangle(rim, 0, 0, Width - 1, Height - 1);

        // NoPrefix draws an ampersand in the text literally instead of turning it into a mnemonic
        // underline.
        TextRenderer.DrawText(g, Text, Theme.Caps, ClientRectangle, Enabled ? Theme.Parchment : Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
