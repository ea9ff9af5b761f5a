/*
 * Keeps one notification-area icon in step with today's date and hosts its menu and the calendar
 * flyout. Update picks an icon file from today's digits and the small-icon size, builds a tooltip,
 * and talks to the shell only when that pair changed or the icon may be missing. OnMessage
 * receives the icon's callbacks and TaskbarCreated on the hidden message window, routing right
 * clicks to ShowMenu and selection to ToggleFlyout. FlyoutRect places the flyout, and WatchFocus
 * closes it on a timer once focus moves elsewhere; its Destroyed handler clears the shared state
 * and stops that timer.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace TithiPatro;

/// The notification-area icon, its context menu and the quick flyout. The icon is re-added on
/// TaskbarCreated, because an explorer restart drops every notification icon.
internal static class Tray
{
    /// <summary>
    /// Callback message id the shell posts for icon events; WM_APP itself is the queued-work
    /// message in Ui.
    /// </summary>
    public const uint Message = Native.WM_APP + 2;
    /// <summary>
    /// Registered message that is broadcast when the taskbar is recreated.
    /// </summary>
    private static readonly uint TaskbarCreated = Native.RegisterWindowMessageW("TaskbarCreated");

    /// <summary>
    /// True while the shell is believed to hold the icon.
    /// </summary>
    private static bool shown;
    private static nint icon;
    /// <summary>
    /// iconKey names the loaded icon as kind@size; applied is the key plus tooltip last accepted by
    /// the shell, null when it must be sent again.
    /// </summary>
    private static string? iconKey, applied;
    private static WebWindow? flyout;
    /// <summary>
    /// Tick count when the flyout last closed, used by the 400 ms reopen guard.
    /// </summary>
    private static long flyoutClosedAt;
    /// <summary>
    /// Set while a flyout is being created, so a click in that time opens no second one.
    /// </summary>
    private static bool flyoutOpening;
    /// <summary>
    /// Foreground window that WatchFocus tolerates before the flyout first comes to the front.
    /// </summary>
    private static nint foregroundAtOpen;
    /// <summary>
    /// Timer id on the message window that drives WatchFocus every 200 ms.
    /// </summary>
    public const int FocusTimer = 2;

    public static void Update()
    {
        if (!App.State.Tray)
        {
            Remove();
            return;
        }

        JsonObject? day = Schedule.Today();
        string? digits = (string?)day?["digit"];
        uint dpi = Native.GetDpiForWindow(Ui.Messages);
        // The small-icon size follows the message window's DPI, using 96 when none is reported.
        int size = Native.GetSystemMetricsForDpi(Native.SM_CXSMICON, dpi == 0 ? 96 : dpi);
        // Devanagari digits select the ne set: "१५" gives kind ne-15, and at 16 pixels the key
        // ne-15@16 loads Assets/tray/ne-15.ico. Without a day the app icon is used.
        string kind = digits is not null
            ? $"{(digits.Any(c => c is >= '\u0966' and <= '\u096f') ? "ne" : "en")}-{ToNumber(digits)}"
            : "app";
        string wanted = $"{kind}@{size}";

        // The file is loaded only when kind or size changed; if loading fails, the old handle and
        // key stay, so the next Update tries again.
        if (wanted != iconKey)
        {
            string path = kind == "app"
                ? Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico")
                : Path.Combine(AppContext.BaseDirectory, "Assets", "tray", kind + ".ico");
            nint handle = Native.LoadImageW(nint.Zero, path, Native.IMAGE_ICON, size, size, Native.LR_LOADFROMFILE);
            if (handle != nint.Zero)
            {
                if (icon != nint.Zero)
                {
                    // The previous icon handle is destroyed only after a replacement has loaded.
                    Native.DestroyIcon(icon);
                }
                icon = handle;
                iconKey = wanted;
            }
        }

        string tip = day is null
            ? "Tithi Patro"
            : (string)day["title"]! + "\n" + (string)day["text"]!;
        // Tooltips longer than 127 characters are cut to 126 plus an ellipsis, 127 in total.
        tip = tip.Length > 127 ? tip[..126] + "…" : tip;

        string fingerprint = iconKey + "\n" + tip;
        // Nothing is sent while the icon is shown with the same key and text.
        if (shown && fingerprint == applied)
        {
            return;
        }

        var data = Data(Native.NIF_ICON | Native.NIF_TIP | Native.NIF_MESSAGE | Native.NIF_SHOWTIP);
        data.hIcon = icon;
        data.szTip = tip;
        // Modify while the icon is believed shown; if that fails the icon is gone, so add it again.
        bool ok = shown && Native.Shell_NotifyIconW(Native.NIM_MODIFY, ref data);
        if (!ok)
        {
            ok = Native.Shell_NotifyIconW(Native.NIM_ADD, ref data);
            if (ok)
            {
                // Version 4 sets the callback layout OnMessage reads: the event in the low word of
                // lParam and the anchor point in wParam.
                data.uVersion = Native.NOTIFYICON_VERSION_4;
                Native.Shell_NotifyIconW(Native.NIM_SETVERSION, ref data);
            }
        }
        shown |= ok;
        // When both modify and add fail, applied is cleared so the next call retries.
        applied = ok ? fingerprint : null;
    }

    public static void Remove()
    {
        // Cleared even when hidden, so a later Update sends the icon again.
        applied = null;
        if (!shown)
        {
            return;
        }
        Native.NOTIFYICONDATA data = Data(0);
        Native.Shell_NotifyIconW(Native.NIM_DELETE, ref data);
        shown = false;
    }

    /// <summary>
    /// hWnd plus uID 1 identify the single icon in every call, including the rectangle lookup in
    /// FlyoutRect.
    /// </summary>
    private static Native.NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(),
        hWnd = Ui.Messages,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = Message,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    private static int ToNumber(string digits)
    {
        // Maps each Devanagari digit to its ASCII counterpart by offset, leaves other characters,
        // then parses; anything unparsable gives 1.
        string ascii = new(digits.Select(c => c is >= '०' and <= '९' ? (char)('0' + (c - '०')) : c).ToArray());
        return int.TryParse(ascii, out int parsed) ? parsed : 1;
    }

    public static nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg == TaskbarCreated)
        {
            // Marking the icon as not shown makes Update skip the modify and add the icon anew.
            shown = false;
            Update();
            return nint.Zero;
        }
        if (msg != Message)
        {
            return null;
        }
        switch ((uint)Native.LoWord(lParam))
        {
            case Native.WM_CONTEXTMENU:
                // wParam carries the anchor point, with X in the low word and Y in the high word.
                ShowMenu(Native.LoWord(wParam), Native.HiWord(wParam));
                break;
            case Native.NIN_SELECT or Native.NIN_KEYSELECT:
                ToggleFlyout();
                break;
        }
        return nint.Zero;
    }

    private static void ShowMenu(int x, int y)
    {
        nint menu = Native.CreatePopupMenu();
        Native.AppendMenuW(menu, Native.MF_STRING, 1, Schedule.Label("open", "Open Tithi Patro"));
        Native.AppendMenuW(menu, Native.MF_STRING, 2, Schedule.Label("copy", "Copy date"));
        Native.AppendMenuW(menu, Native.MF_STRING, 3, Schedule.Label("converter", "Date converter"));
        Native.AppendMenuW(menu, Native.MF_STRING, 4, Schedule.Label("settings", "Settings"));
        Native.AppendMenuW(menu, Native.MF_SEPARATOR, 0, null);
        Native.AppendMenuW(menu, Native.MF_STRING, 9, Schedule.Label("quit", "Quit"));
        // The message window goes to the foreground first so the menu closes when the user clicks
        // elsewhere.
        Native.SetForegroundWindow(Ui.Messages);
        // With TPM_RETURNCMD the chosen item id is returned rather than posted; a dismissed menu
        // returns 0, which matches no case.
        int command = Native.TrackPopupMenuEx(
            menu, Native.TPM_RIGHTBUTTON | Native.TPM_RETURNCMD | Native.TPM_BOTTOMALIGN,
            x, y, Ui.Messages, nint.Zero);
        Native.DestroyMenu(menu);
        // In Nepali, routes get a /ne prefix, e.g. /ne/settings.
        string route = App.State.Lang == "ne" ? "/ne" : "";
        switch (command)
        {
            case 1: App.OpenMain(); break;
            case 2: App.CopyToday(); break;
            case 3: App.OpenMain(route + "/convert"); break;
            case 4: App.OpenMain(route + "/settings"); break;
            case 9: App.Quit(); break;
        }
    }

    /// A tray click toggles the flyout. A click arriving just after the flyout closed does not
    /// reopen it, since that click is what took focus away and closed it.
    private static async void ToggleFlyout()
    {
        // An open flyout is closed; a click while one is opening or within 400 ms of a close is
        // swallowed, and flyout?.Close is then a no-op.
        if (flyout is not null || flyoutOpening || Environment.TickCount64 - flyoutClosedAt < 400)
        {
            flyout?.Close();
            return;
        }

        // The await resumes through Ui's synchronization context, so the fields below are set on
        // the window thread.
        WebWindow? opened;
        flyoutOpening = true;
        try
        {
            opened = await WebWindow.Open(WindowKind.Flyout, "/tray", FlyoutRect());
        }
        finally
        {
            flyoutOpening = false;
        }
        if (opened is null)
        {
            return;
        }
        flyout = opened;
        // Clears the flyout, records the close time for the reopen guard, stops the focus timer
        // and calls App.ExitIfIdle.
        opened.Destroyed += () =>
        {
            flyout = null;
            flyoutClosedAt = Environment.TickCount64;
            Native.KillTimer(Ui.Messages, FocusTimer);
            App.ExitIfIdle();
        };
        opened.Show();
        // Captured after Show, so whichever window is in front at that moment is tolerated by
        // WatchFocus.
        foregroundAtOpen = Native.GetForegroundWindow();
        Native.SetTimer(Ui.Messages, FocusTimer, 200, nint.Zero);
    }

    /// Called on the focus timer. Once the flyout has been in front, any other foreground window
    /// closes it; until then the window that was in front when it opened is tolerated.
    public static void WatchFocus()
    {
        if (flyout is null)
        {
            return;
        }
        nint foreground = Native.GetForegroundWindow();
        if (foreground == flyout.Hwnd)
        {
            // Once the flyout has been in front, the tolerated window becomes the flyout itself,
            // so any later switch closes it.
            foregroundAtOpen = foreground;
        }
        else if (foreground != foregroundAtOpen)
        {
            flyout.Close();
        }
    }

    public static void CloseFlyout() => flyout?.Close();

    /// Flyout rectangle beside the tray icon, kept inside the monitor's work area: near the top when
    /// the icon sits in the upper half, otherwise near the bottom.
    private static Native.RECT FlyoutRect()
    {
        Native.NOTIFYICONIDENTIFIER ident = new()
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONIDENTIFIER>(),
            hWnd = Ui.Messages,
            uID = 1,
        };
        // If the icon is hidden in the overflow, GetRect fails: fall back to the cursor.
        if (Native.Shell_NotifyIconGetRect(ref ident, out Native.RECT icon) != 0)
        {
            Native.GetCursorPos(out Native.POINT pt);
            icon = new Native.RECT { Left = pt.X, Top = pt.Y, Right = pt.X, Bottom = pt.Y };
        }

        nint monitor = Native.MonitorFromPoint(new Native.POINT { X = icon.Left, Y = icon.Top }, Native.MONITOR_DEFAULTTONEAREST);
        Native.MONITORINFO info = new() { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfoW(monitor, ref info);
        Native.GetDpiForMonitor(monitor, 0, out uint dpi, out _);
        // DPIs below 96 are treated as 96.
        double scale = Math.Max(dpi, 96) / 96.0;

        // At 144 DPI the flyout is 495 by 645 with an 18-pixel gap.
        int width = (int)(330 * scale), height = (int)(430 * scale);
        int gap = (int)(12 * scale);
        Native.RECT work = info.rcWork;
        // Aligns the flyout's right edge with the icon's, clamped into the work area: icon right
        // 1900 in a 1920-wide area gives left 1405, within 18 to 1407.
        int left = Math.Clamp(icon.Right - width, work.Left + gap, work.Right - width - gap);
        // An icon below the work area, as with a bottom taskbar, takes the bottom branch: with
        // work bottom 1040 the top is 1040 − 645 − 18 = 377.
        int top = icon.Top < work.Bottom && icon.Top <= (work.Top + work.Bottom) / 2
            ? work.Top + gap : work.Bottom - height - gap;
        return new Native.RECT { Left = left, Top = top, Right = left + width, Bottom = top + height };
    }
}
