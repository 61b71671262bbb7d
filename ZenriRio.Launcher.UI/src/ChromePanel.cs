namespace ZenriRio.Launcher.UI;

/// <summary>
/// The double-buffered, see-through panel every piece of chrome paints on.
/// </summary>
class ChromePanel : Panel
{
    const int WM_NCHITTEST = 0x84;

    public ChromePanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Hides Control.LogicalToDeviceUnits, which Mono's Windows Forms lacks; same result.
    /// </summary>
    public new int LogicalToDeviceUnits(int value) => Theme.Scale(value);

    protected override void WndProc(ref Message m)
    {
        // Near the window's edge the hit goes to the form, so the edge resizes the window.
        if (m.Msg == WM_NCHITTEST && ChromeForm.PassHitToForm(this, ref m))
            return;
        base.WndProc(ref m);
    }
}
