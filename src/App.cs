/*
 * Runs the desktop host process. Run loads the saved HostState, starts the message window with
 * OnMessage as its handler, registers toasts, starts a one-minute timer, applies settings and
 * refreshes the jump list and badge. It then opens the main window, starts a hidden sync window,
 * or returns at once. The static fields main and syncer track the two WebWindows that can exist.
 * Each clears itself when destroyed and calls ExitIfIdle, which ends the message loop only when
 * both are gone and the tray is off. Timer, hotkey, resume and time-change messages all lead to
 * Tick or CopyToday.
 */
using System.Text.Json.Nodes;

namespace TithiPatro;

internal static class App
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TithiPatro");

    /// <summary>Whether the app runs with a package identity.</summary>
    public static readonly bool Packaged = HasIdentity();
    /// <summary>
    /// Holds a default instance until Run replaces it with HostState.Load; Bridge changes its
    /// properties in place and then saves them.
    /// </summary>
    public static HostState State { get; private set; } = new();
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// True when settings ask for the hotkey but RegisterHotKey failed, for example because another
    /// program already holds Ctrl+Alt+D.
    /// </summary>
    public static bool HotkeyTaken { get; private set; }

    private const int HotkeyId = 1;
    private const int MinuteTimer = 1;
    private static bool hotkeyOn;
    private static WebWindow? main;
    private static WebWindow? syncer;
    /// <summary>
    /// The date seen at the last Tick; daily work runs only when DateTime.Today differs from it.
    /// </summary>
    private static DateTime today = DateTime.Today;
    /// <summary>
    /// Keyed by DPI so each scale loads the icon file once; entries stay for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<uint, (nint Big, nint Small)> Icons = new();

    private static bool HasIdentity()
    {
        // Package.Current throws InvalidOperationException when the process has no package
        // identity, so the catch turns that case into false.
        try { return Windows.ApplicationModel.Package.Current is not null; }
        catch (InvalidOperationException) { return false; }
    }

    public static void Run(Launch launch)
    {
        State = HostState.Load();
        Ui.Start(OnMessage);
        Toasts.Register();
        // OnMessage routes this timer's WM_TIMER to Tick once a minute.
        Native.SetTimer(Ui.Messages, MinuteTimer, 60_000, IntPtr.Zero);
        ApplySettings();

        Jumps.Update();
        Badge.Update();

        // A sign-in launch with the tray on starts a forced sync and keeps running. Without the
        // tray it returns before the message loop, so the process ends with no window.
        if (launch.AtSignIn && State.Tray) Refresh(always: true);
        else if (launch.AtSignIn) return;
        else OpenMain(launch.Path, launch.Reminder);

        // Blocks until PostQuitMessage; the tray icon is removed only after the loop ends.
        Ui.Run();
        Tray.Remove();
    }

    /// <summary>Icons for the right monitor: one load per scale, not one per window.</summary>
    public static (nint Big, nint Small) Icon(uint dpi)
    {
        // Zero is treated as 96, the 100% scale.
        if (dpi == 0) dpi = 96;
        if (Icons.TryGetValue(dpi, out var icon)) return icon;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        var big = Native.GetSystemMetricsForDpi(Native.SM_CXICON, dpi);
        var small = Native.GetSystemMetricsForDpi(Native.SM_CXSMICON, dpi);
        return Icons[dpi] = (
            Native.LoadImageW(IntPtr.Zero, path, Native.IMAGE_ICON, big, big, Native.LR_LOADFROMFILE),
            Native.LoadImageW(IntPtr.Zero, path, Native.IMAGE_ICON, small, small, Native.LR_LOADFROMFILE));
    }

    /// <summary>
    /// async void, so callers do not wait. An existing main window is reused, and the path is
    /// pushed to its page as an "open" event instead of reloading it.
    /// </summary>
    public static async void OpenMain(string? path = null, bool reminder = false)
    {
        Tray.CloseFlyout();
        if (main is not null)
        {
            main.Show();
            if (path is not null)
                main.Bridge.Push("open", new JsonObject { ["path"] = path, ["reminder"] = reminder });
            return;
        }
        var window = await WebWindow.Open(WindowKind.Main, path ?? "/");
        // Null means WebView2 could not start. The app offers the runtime download and then quits,
        // since it has nothing to show without it.
        if (window is null)
        {
            if (Native.MessageBoxW(IntPtr.Zero,
                    "Tithi Patro needs the Microsoft Edge WebView2 Runtime, which is missing on this PC. Open the download page?",
                    "Tithi Patro", Native.MB_YESNO | Native.MB_ICONINFORMATION) == Native.IDYES)
                Web.OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Quit();
            return;
        }
        main = window;
        // Clearing main lets the next OpenMain create a fresh window; ExitIfIdle then decides
        // whether the process ends.
        window.Destroyed += () => { main = null; ExitIfIdle(); };
        window.Show();
    }

    /// <summary>Owner for dialogs: an owned window never falls behind the app's own.</summary>
    public static nint Owner => main?.Hwnd ?? Ui.Messages;
    public static WebWindow? Main => main;

    public static void ExitIfIdle()
    {
        if (main is null && syncer is null && !State.Tray) Native.PostQuitMessage(0);
    }

    public static void Quit()
    {
        Tray.CloseFlyout();
        syncer?.Close();
        main?.Close();
        Tray.Remove();
        Native.PostQuitMessage(0);
    }

    public static void ApplySettings()
    {
        Tray.Update();
        // Registers only on an off-to-on change, because ApplySettings runs after every settings
        // save. MOD_NOREPEAT keeps a held key from copying repeatedly.
        if (State.Hotkey && !hotkeyOn)
        {
            hotkeyOn = Native.RegisterHotKey(Ui.Messages, HotkeyId, Native.MOD_ALT | Native.MOD_CONTROL | Native.MOD_NOREPEAT, 'D');
            HotkeyTaken = !hotkeyOn;
        }
        else if (!State.Hotkey && hotkeyOn)
        {
            Native.UnregisterHotKey(Ui.Messages, HotkeyId);
            hotkeyOn = false;
            HotkeyTaken = false;
        }
        if (!State.Hotkey) HotkeyTaken = false;
    }

    public static void ScheduleChanged()
    {
        Tray.Update();
        Badge.Update();
        Jumps.Update();
    }

    public static void CopyToday()
    {
        // When the saved schedule has no copy text for today, the main window is opened instead.
        if ((string?)Schedule.Today()?["copy"] is not string copy) { OpenMain(null); return; }
        // The toast appears only if the clipboard write succeeded; its label falls back to the
        // English text.
        if (Native.SetClipboardText(Ui.Messages, copy))
            Toasts.Copied(Schedule.Label("copied", "Date copied"), copy);
    }

    private static async void Refresh(bool always)
    {
        // At most one hidden sync window exists at a time, and none starts while the main window
        // is open.
        if (syncer is not null || main is not null) return;
        // An unforced refresh runs only when fewer than 30 days of schedule remain: 29 syncs, 30
        // skips.
        if (!always && Schedule.DaysLeft() >= 30) return;
        var window = await WebWindow.Open(WindowKind.Hidden, "/tray?sync=1");
        if (window is null) return;
        syncer = window;
        window.Destroyed += () => { syncer = null; ExitIfIdle(); };
        // Caps the hidden window at 30 seconds if the page never sends tray.synced. The
        // continuation may run off the UI thread, so the close is posted back through Ui.Post.
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => Ui.Post(() => syncer?.Close()));
    }

    public static void SyncDone() => syncer?.Close();

    private static void Tick()
    {
        // The tray refreshes every minute; badge and sync work run only on the first tick of a new
        // date.
        Tray.Update();
        if (DateTime.Today == today) return;
        today = DateTime.Today;
        Badge.Update();
        Refresh(always: false);
    }

    private static nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        // The tray sees every message first; a non-null result means it handled the message.
        if (Tray.OnMessage(msg, wParam, lParam) is { } result) return result;
        switch (msg)
        {
            case Native.WM_TIMER when wParam == Tray.FocusTimer: Tray.WatchFocus(); return 0;
            case Native.WM_TIMER when wParam == MinuteTimer: Tick(); return 0;
            case Native.WM_HOTKEY when wParam == HotkeyId: CopyToday(); return 0;
            case Native.WM_POWERBROADCAST when wParam == Native.PBT_APMRESUMEAUTOMATIC: Tick(); return null;
            case Native.WM_TIMECHANGE:
                // Clears cached zone data so that DateTime.Today reflects a changed time zone
                // before Tick compares it.
                TimeZoneInfo.ClearCachedData();
                Tick();
                return null;
            case Native.WM_SETTINGCHANGE:
                Tray.Update();
                return null;
        }
        return null;
    }

    /// <summary>A second start sent its command line here instead of booting its own engine.</summary>
    public static void OnForwarded(string line)
    {
        // Expected form is "open", a reminder flag and a path, separated by tabs. Any other line,
        // or the wrong part count, opens the main window without a path.
        var parts = line.Split('\t');
        switch (parts[0])
        {
            case "quit": Quit(); return;
            case "open" when parts.Length == 3: OpenMain(Launch.Clean(parts[2]), parts[1] == "1"); return;
        }
        OpenMain(null);
    }
}
