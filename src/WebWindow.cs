/*
 * One top-level window that shows one of the app's pages in WebView2. Open creates the shared
 * environment once, the window through Ui.CreateWindow and the controller, then navigates to
 * https://localhost plus the path. The page's files come from the web folder beside the
 * executable; a route with no file of its own gets index.html. The main window takes its saved
 * bounds, a custom caption through TitleBar and the app icons for its DPI, and saves its place when
 * it is destroyed. The flyout is a topmost tool window at the given rectangle, and the hidden sync
 * window is never shown.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace TithiPatro;

internal enum WindowKind { Main, Hidden, Flyout }

internal sealed class WebWindow
{
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "web");
    private static CoreWebView2Environment? environment;

    private readonly WindowKind kind;
    private CoreWebView2Controller? controller;
    /// <summary>The window's rectangle before mini mode, put back when it ends.</summary>
    private Native.RECT restore;
    private bool mini;

    public nint Hwnd { get; }
    public Bridge Bridge { get; }
    public CoreWebView2? Core => controller?.CoreWebView2;
    /// <summary>Only the main window draws its own caption.</summary>
    public TitleBar? TitleBar { get; }
    public event Action? Destroyed;

    private WebWindow(WindowKind kind, Native.RECT? rect)
    {
        this.kind = kind;
        Bridge = new Bridge(this);
        int[]? b = App.State.Bounds;
        (uint ex, uint style, int x, int y, int w, int h) = kind switch
        {
            WindowKind.Main when b is not null => (0u, Native.WS_OVERLAPPEDWINDOW, b[0], b[1], b[2], b[3]),
            WindowKind.Main => (0u, Native.WS_OVERLAPPEDWINDOW, Native.CW_USEDEFAULT, Native.CW_USEDEFAULT, Native.CW_USEDEFAULT, Native.CW_USEDEFAULT),
            WindowKind.Flyout when rect is { } r => (Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST, Native.WS_POPUP, r.Left, r.Top, r.Width, r.Height),
            _ => (Native.WS_EX_TOOLWINDOW, Native.WS_POPUP, 0, 0, 0, 0),
        };
        if (kind == WindowKind.Main && App.State.Maximized) style |= Native.WS_MAXIMIZE;
        Hwnd = Ui.CreateWindow(ex, style, "Tithi Patro", x, y, w, h, OnMessage);
        if (kind != WindowKind.Main) return;
        TitleBar = new TitleBar(this);
        // The first frame calculation ran before the handler was stored, so it is asked for again
        // now that TitleBar can take the caption away.
        Native.SetWindowPos(Hwnd, nint.Zero, 0, 0, 0, 0,
            Native.SWP_FRAMECHANGED | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
        SetIcons();
    }

    /// <summary>Null when WebView2 cannot start, most often because its runtime is missing.</summary>
    public static async Task<WebWindow?> Open(WindowKind kind, string path, Native.RECT? rect = null)
    {
        WebWindow? window = null;
        try
        {
            environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.DataDir, "WebView2"));
            window = new WebWindow(kind, rect);
            window.controller = await environment.CreateCoreWebView2ControllerAsync(window.Hwnd);
        }
        catch (Exception e)
        {
            Log.Write("webview", e);
            window?.Close();
            return null;
        }
        window.Fit();
        CoreWebView2 core = window.controller.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping("localhost", Root, CoreWebView2HostResourceAccessKind.Allow);
        core.AddWebResourceRequestedFilter("https://localhost/*", CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += Route;
        core.WebMessageReceived += window.Bridge.OnMessage;
        core.Navigate("https://localhost" + path);
        return window;
    }

    /// <summary>Routes such as /ne/settings have no file of their own, so the page's index.html answers them.</summary>
    private static void Route(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (File.Exists(Path.Join(Root, new Uri(e.Request.Uri).AbsolutePath))) return;
        e.Response = environment!.CreateWebResourceResponse(
            File.OpenRead(Path.Join(Root, "index.html")), 200, "OK", "Content-Type: text/html; charset=utf-8");
    }

    public void Show()
    {
        Native.ShowWindow(Hwnd, Native.IsIconic(Hwnd) ? Native.SW_RESTORE : Native.SW_SHOW);
        Native.SetForegroundWindow(Hwnd);
    }

    public void Close() => Native.DestroyWindow(Hwnd);

    /// <summary>Dark frame edges to match the page's theme.</summary>
    public void SetDark(bool dark)
    {
        int on = dark ? 1 : 0;
        Native.DwmSetWindowAttribute(Hwnd, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }

    /// <summary>
    /// Mini mode keeps the window on top at the flyout's size, 330 by 430 logical pixels, with its
    /// right edge where it was; leaving it puts the earlier rectangle back.
    /// </summary>
    public void SetMini(bool on)
    {
        if (on == mini) return;
        mini = on;
        if (!on)
        {
            Native.SetWindowPos(Hwnd, Native.HWND_NOTOPMOST, restore.Left, restore.Top, restore.Width, restore.Height, Native.SWP_NOACTIVATE);
            return;
        }
        Native.GetWindowRect(Hwnd, out restore);
        double f = Native.GetDpiForWindow(Hwnd) / 96.0;
        int width = (int)(330 * f);
        Native.SetWindowPos(Hwnd, Native.HWND_TOPMOST, restore.Right - width, restore.Top, width, (int)(430 * f), Native.SWP_NOACTIVATE);
    }

    public JsonNode State() => new JsonObject { ["maximized"] = Native.IsZoomed(Hwnd), ["mini"] = mini };

    private void SetIcons()
    {
        (nint big, nint small) = App.Icon(Native.GetDpiForWindow(Hwnd));
        Native.SendMessageW(Hwnd, Native.WM_SETICON, Native.ICON_BIG, big);
        Native.SendMessageW(Hwnd, Native.WM_SETICON, Native.ICON_SMALL, small);
    }

    private void Fit()
    {
        Native.GetClientRect(Hwnd, out Native.RECT client);
        if (controller is not null) controller.Bounds = new System.Drawing.Rectangle(0, 0, client.Width, client.Height);
    }

    private nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        if (TitleBar?.OnFrameMessage(msg, wParam, lParam) is { } frame) return frame;
        switch (msg)
        {
            case Native.WM_SIZE:
                Fit();
                TitleBar?.Layout();
                return null;
            case Native.WM_DPICHANGED:
                // lParam points to the rectangle Windows suggests for the new scale.
                Native.RECT r = Marshal.PtrToStructure<Native.RECT>(lParam);
                Native.SetWindowPos(Hwnd, nint.Zero, r.Left, r.Top, r.Width, r.Height, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                if (kind == WindowKind.Main) SetIcons();
                return nint.Zero;
            case Native.WM_CLOSE when kind == WindowKind.Main && !App.State.CloseToTray:
                // Without close-to-tray, closing the main window ends the app even with the tray on.
                App.Quit();
                return nint.Zero;
            case Native.WM_DESTROY:
                if (kind == WindowKind.Main) SavePlace();
                controller?.Close();
                Ui.Forget(Hwnd);
                Destroyed?.Invoke();
                return nint.Zero;
        }
        return null;
    }

    /// <summary>A maximized, minimized or mini window keeps the bounds saved before.</summary>
    private void SavePlace()
    {
        App.State.Maximized = Native.IsZoomed(Hwnd);
        if (!App.State.Maximized && !mini && !Native.IsIconic(Hwnd) && Native.GetWindowRect(Hwnd, out Native.RECT r))
            App.State.Bounds = [r.Left, r.Top, r.Width, r.Height];
        App.State.Save();
    }
}
