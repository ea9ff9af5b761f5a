/*
 * Gives the main window its own caption by taking over non-client sizing and covering part of the
 * window with two nearly invisible layered child windows. The button child answers hit-tests with
 * minimize, maximize or close codes. It tracks hover and press from the non-client mouse messages,
 * pushes that state to the page for drawing, and runs the command on release. The top strip child
 * reports top-edge and corner hit-tests and hands the left-button press to the main window, so the
 * normal resize drag starts there. Layout places both children from the current DPI and maximized
 * state.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace TithiPatro;

/// Custom non-client caption for the main window. A thin child owns the top resize hit-test;
/// another child owns the three caption buttons, which JavaScript draws from the reported state.
internal sealed class TitleBar
{
    private readonly WebWindow window;
    private readonly nint buttons;
    private readonly nint top;
    /// <summary>
    /// Button area in 96-DPI logical pixels as reported by the page; W stays 0 until the first
    /// report.
    /// </summary>
    private (double X, double Y, double W, double H) rect;
    /// <summary>
    /// Hit-test codes (HTMINBUTTON, HTMAXBUTTON, HTCLOSE), or 0 for none.
    /// </summary>
    private int hover, pressed;
    /// <summary>
    /// True while a non-client leave notification is pending, so TrackMouseEvent is not requested
    /// on every move.
    /// </summary>
    private bool tracking;

    public TitleBar(WebWindow window)
    {
        this.window = window;

        buttons = Ui.CreateChild(window.Hwnd, Native.WS_EX_LAYERED, 0, OnButtons);
        top = Ui.CreateChild(window.Hwnd, Native.WS_EX_LAYERED, 0, OnTop);
        // Alpha 1 of 255 leaves both children practically invisible while they keep their
        // rectangles for hit-testing.
        Native.SetLayeredWindowAttributes(buttons, 0, 1, Native.LWA_ALPHA);
        Native.SetLayeredWindowAttributes(top, 0, 1, Native.LWA_ALPHA);
    }

    // Maximized WS_THICKFRAME windows keep an invisible resize border outside the work area. Remove the
    // top border so the app reaches the monitor's top edge instead of ending a few logical pixels below it.
    public nint? OnFrameMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg != Native.WM_NCCALCSIZE || wParam == nint.Zero)
        {
            return null;
        }
        // With wParam nonzero, lParam points to NCCALCSIZE_PARAMS, whose first rectangle is the
        // proposed window rectangle; it is read before and after default processing.
        Native.RECT proposed = Marshal.PtrToStructure<Native.RECT>(lParam);
        int originalTop = proposed.Top;
        // DefWindowProc shrinks the rectangle to the default client area; afterwards only the top
        // is reset, so the side and bottom frames stay while the caption disappears.
        Native.DefWindowProcW(window.Hwnd, msg, wParam, lParam);
        proposed = Marshal.PtrToStructure<Native.RECT>(lParam);
        // When maximized, Top becomes the original top plus the frame thickness, the part lying
        // beyond the monitor; otherwise the client starts at the window's very top.
        proposed.Top = originalTop + (Native.IsZoomed(window.Hwnd)
            ? FrameThickness()
            : 0);
        Marshal.StructureToPtr(proposed, lParam, false);
        // Returning zero with the edited first rectangle makes it the client area.
        return nint.Zero;
    }

    private int FrameThickness()
    {
        uint dpi = Native.GetDpiForWindow(window.Hwnd);
        // Padded border plus vertical sizing frame, both scaled for the window's DPI.
        return Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi) + Native.GetSystemMetricsForDpi(Native.SM_CYSIZEFRAME, dpi);
    }

    public void SetButtonsRect(double x, double y, double w, double h)
    {
        rect = (x, y, w, h);
        Layout();
    }

    public void Layout()
    {
        // f converts logical to physical pixels: at 144 DPI f is 1.5, so a rect at X 900 with W
        // 138 becomes X 1350 with W 207.
        double f = Native.GetDpiForWindow(window.Hwnd) / 96.0;
        // Until the page reports a width, the button child stays at its initial zero size.
        if (rect.W > 0)
        {
            Native.SetWindowPos(buttons, nint.Zero,
                (int)Math.Round(rect.X * f), (int)Math.Round(rect.Y * f),
                (int)Math.Round(rect.W * f), (int)Math.Round(rect.H * f),
                Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE);
        }

        Native.RECT client;
        Native.GetClientRect(window.Hwnd, out client);
        if (Native.IsZoomed(window.Hwnd))
        {
            // A maximized window has no top edge to resize from, so the strip is hidden.
            Native.SetWindowPos(top, nint.Zero, 0, 0, 0, 0, Native.SWP_HIDEWINDOW | Native.SWP_NOACTIVATE);
        }
        else
        {
            // The strip is 4 logical pixels tall but at least 3 physical: 4 at 96 DPI, 6 at 144
            // DPI.
            Native.SetWindowPos(top, nint.Zero, 0, 0, client.Width, Math.Max(3, (int)(4 * f)),
                Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE);
        }
    }

    /// <summary>
    /// Splits the button child into three equal cells using the screen point in lParam: with a
    /// width of 138 a cell is 46, and X 50 gives index 1, the maximize code. Any index from 2 up
    /// maps to close.
    /// </summary>
    private int ButtonAt(nint lParam)
    {
        Native.POINT pt = new() { X = Native.LoWord(lParam), Y = Native.HiWord(lParam) };
        Native.ScreenToClient(buttons, ref pt);
        Native.RECT client;
        Native.GetClientRect(buttons, out client);
        int cell = Math.Max(1, client.Width / 3);
        int index = pt.X / cell;
        return index switch { 0 => Native.HTMINBUTTON, 1 => Native.HTMAXBUTTON, _ => Native.HTCLOSE };
    }

    private static string Name(int ht) => ht switch
    {
        Native.HTMINBUTTON => "min",
        Native.HTMAXBUTTON => "max",
        Native.HTCLOSE => "close",
        _ => "",
    };

    private void Push()
    {
        window.Bridge.Push("caption", new JsonObject { ["hover"] = Name(hover), ["pressed"] = Name(pressed) });
    }

    private nint? OnButtons(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // The code returned here comes back as wParam on the non-client mouse messages, which
            // is how hover and press learn the button.
            case Native.WM_NCHITTEST:
                return ButtonAt(lParam);
            case Native.WM_MOUSEACTIVATE:
                // Clicks on the child neither activate it nor take focus.
                return Native.MA_NOACTIVATE;
            case Native.WM_NCMOUSEMOVE:
                if (!tracking)
                {
                    Native.TRACKMOUSEEVENT e = new()
                    {
                        cbSize = Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
                        dwFlags = Native.TME_LEAVE | Native.TME_NONCLIENT,
                        hwndTrack = buttons,
                    };
                    // tracking takes TrackMouseEvent's result, so a failed request is retried on
                    // the next move.
                    tracking = Native.TrackMouseEvent(ref e);
                }
                // The page is updated only when the hovered button changes.
                if ((int)wParam != hover)
                {
                    hover = (int)wParam;
                    Push();
                }
                break;
            case Native.WM_NCMOUSELEAVE:
                tracking = false;
                hover = pressed = 0;
                Push();
                return nint.Zero;
            // Returning zero keeps DefWindowProc from running its own caption-button handling; a
            // double click counts as a plain press.
            case Native.WM_NCLBUTTONDOWN or Native.WM_NCLBUTTONDBLCLK:
                pressed = (int)wParam;
                Push();
                return nint.Zero;
            case Native.WM_NCLBUTTONUP:
                int downOn = pressed;
                pressed = 0;
                Push();
                // The command runs only when the mouse is released over the button it was pressed
                // on, so dragging off cancels it.
                if (downOn == (int)wParam)
                {
                    Command(Name(downOn));
                }
                return nint.Zero;
            case Native.WM_NCRBUTTONUP:
                ShowWindowMenu();
                return nint.Zero;
        }
        return null;
    }

    private nint? OnTop(uint msg, nint wParam, nint lParam)
    {
        if (msg == Native.WM_NCHITTEST)
        {
            Native.POINT pt = new() { X = Native.LoWord(lParam), Y = Native.HiWord(lParam) };
            Native.ScreenToClient(top, ref pt);
            Native.RECT client;
            Native.GetClientRect(top, out client);
            // Within 16 logical pixels of either end the strip reports the top corners, so
            // diagonal resizing works.
            int inset = (int)(16 * Native.GetDpiForWindow(window.Hwnd) / 96.0);
            return pt.X < inset ? Native.HTTOPLEFT :
                   pt.X > client.Width - inset ? Native.HTTOPRIGHT : Native.HTTOP;
        }
        if (msg == Native.WM_MOUSEACTIVATE)
        {
            return Native.MA_NOACTIVATE;
        }
        if (msg == Native.WM_NCLBUTTONDOWN)
        {
            // Forwarding the press with the same hit-test code and screen point lets the top-level
            // window run its own resize loop.
            Native.SendMessageW(window.Hwnd, Native.WM_NCLBUTTONDOWN, wParam, lParam);
            return nint.Zero;
        }
        return null;
    }

    /// <summary>
    /// Takes the names produced by Name plus "menu"; any other string, including the empty name for
    /// no button, does nothing.
    /// </summary>
    public void Command(string cmd)
    {
        switch (cmd)
        {
            case "min":
                Native.ShowWindow(window.Hwnd, Native.SW_MINIMIZE);
                break;
            case "max":
                Native.ShowWindow(window.Hwnd, Native.IsZoomed(window.Hwnd) ? Native.SW_RESTORE : Native.SW_MAXIMIZE);
                break;
            case "close":
                Native.PostMessageW(window.Hwnd, Native.WM_CLOSE, nint.Zero, nint.Zero);
                break;
            case "menu":
                ShowWindowMenu();
                break;
        }
    }

    // SC_KEYMENU with a space opens the system menu, as Alt+Space does.
    private void ShowWindowMenu()
    {
        Native.PostMessageW(window.Hwnd, Native.WM_SYSCOMMAND,
            (nint)Native.SC_KEYMENU, (nint)' ');
    }
}
