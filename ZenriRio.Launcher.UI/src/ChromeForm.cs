namespace ZenriRio.Launcher.UI;

/// <summary>
/// A borderless window whose frame the launcher paints itself: the top CaptionHeight pixels drag
/// it and a thin band along its edges resizes it.
/// </summary>
class ChromeForm : Form
{
    const int WM_NCHITTEST = 0x84;
    const int HTTRANSPARENT = -1, HTCLIENT = 1, HTCAPTION = 2;
    const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTBOTTOM = 15;
    const int WS_MINIMIZEBOX = 0x20000;

    /// <summary>
    /// Client rows above this drag the window.
    /// </summary>
    public int CaptionHeight { get; set; }

    public ChromeForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// Hides Control.LogicalToDeviceUnits, which Mono's Windows Forms lacks; same result.
    /// </summary>
    public new int LogicalToDeviceUnits(int value) => Theme.Scale(value);

    /// <summary>
    /// Without a system border, the minimize box is what lets the taskbar button minimize the window.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= WS_MINIMIZEBOX;
            return cp;
        }
    }

    public void ToggleMaximize()
    {
        if (WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Normal;
            return;
        }
        // A borderless window would otherwise cover the taskbar. The bounds are relative to the
        // screen's own corner.
        Screen screen = Screen.FromControl(this);
        Rectangle work = screen.WorkingArea;
        MaximizedBounds = new Rectangle(work.X - screen.Bounds.X, work.Y - screen.Bounds.Y, work.Width, work.Height);
        WindowState = FormWindowState.Maximized;
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WM_NCHITTEST || (long)m.Result != HTCLIENT)
            return;

        Point client = PointToClient(ScreenPoint(m));
        int edge = EdgeHit(client);
        if (edge != 0)
            m.Result = new IntPtr(edge);
        else if (client.Y < CaptionHeight)
            m.Result = new IntPtr(HTCAPTION);
    }

    /// <summary>
    /// For a child's WM_NCHITTEST: near the form's edge the child turns see-through, so Windows asks
    /// the form, which answers with its resize code. A child answering the code itself would resize
    /// the child. True when the hit was passed on.
    /// </summary>
    public static bool PassHitToForm(Control control, ref Message m)
    {
        if (control.FindForm() is not ChromeForm form || form.EdgeHit(form.PointToClient(ScreenPoint(m))) == 0)
            return false;
        MakeTransparentToHits(ref m);
        return true;
    }

    /// <summary>
    /// Hands the hit to the window below, in the end the form, which answers HTCAPTION for the
    /// caption rows.
    /// </summary>
    public static void MakeTransparentToHits(ref Message m) => m.Result = new IntPtr(HTTRANSPARENT);

    /// <summary>
    /// LParam packs screen x in the low 16 bits and y in the high 16, both signed.
    /// </summary>
    static Point ScreenPoint(Message m) => new((short)(long)m.LParam, (short)((long)m.LParam >> 16));

    /// <summary>
    /// The resize code for a client point within the grip band, otherwise 0. A maximized window
    /// has no edges to drag.
    /// </summary>
    int EdgeHit(Point p)
    {
        if (WindowState != FormWindowState.Normal)
            return 0;
        int grip = LogicalToDeviceUnits(6);
        int code = p.Y < grip ? HTTOP : p.Y >= ClientSize.Height - grip ? HTBOTTOM : 0;
        // HTTOP and HTBOTTOM are each followed by their left and then right corner.
        if (p.X < grip)
            return code == 0 ? HTLEFT : code + 1;
        if (p.X >= ClientSize.Width - grip)
            return code == 0 ? HTRIGHT : code + 2;
        return code;
    }
}
