/*
 * The Win32 functions, messages, styles and structures that the host calls, declared as the
 * Windows SDK headers give them. LoWord and HiWord split a packed message parameter into signed
 * halves, as screen points need, and SetClipboardText puts text on the clipboard in one call.
 */
using System.Runtime.InteropServices;

namespace TithiPatro;

internal static class Native
{
    /// <summary>
    /// Pointer-sized nint carries WPARAM, LPARAM and LRESULT, so one signature fits both 32-bit and
    /// 64-bit processes.
    /// </summary>
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    // Messages.
    public const uint WM_DESTROY = 0x0002, WM_SIZE = 0x0005, WM_CLOSE = 0x0010, WM_SETTINGCHANGE = 0x001A,
        WM_TIMECHANGE = 0x001E, WM_MOUSEACTIVATE = 0x0021, WM_CONTEXTMENU = 0x007B, WM_SETICON = 0x0080,
        WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084, WM_NCMOUSEMOVE = 0x00A0, WM_NCLBUTTONDOWN = 0x00A1,
        WM_NCLBUTTONUP = 0x00A2, WM_NCLBUTTONDBLCLK = 0x00A3, WM_NCRBUTTONUP = 0x00A5, WM_TIMER = 0x0113,
        WM_SYSCOMMAND = 0x0112, WM_POWERBROADCAST = 0x0218, WM_NCMOUSELEAVE = 0x02A2, WM_DPICHANGED = 0x02E0,
        WM_HOTKEY = 0x0312, WM_APP = 0x8000;
    /// <summary>
    /// PBT_APMRESUMEAUTOMATIC arrives as the wParam of WM_POWERBROADCAST, SC_KEYMENU as the wParam
    /// of WM_SYSCOMMAND, and MA_NOACTIVATE is a return value for WM_MOUSEACTIVATE.
    /// </summary>
    public const int PBT_APMRESUMEAUTOMATIC = 0x12, SC_KEYMENU = 0xF100, MA_NOACTIVATE = 3;
    /// <summary>
    /// The wParam of WM_SETICON, choosing which of the two icons the lParam handle replaces.
    /// </summary>
    public const int ICON_SMALL = 0, ICON_BIG = 1;

    // Hit-test codes.
    public const int HTMINBUTTON = 8, HTMAXBUTTON = 9, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTCLOSE = 20;

    // Window styles and placement.
    public const uint WS_POPUP = 0x80000000, WS_CHILD = 0x40000000, WS_MAXIMIZE = 0x01000000, WS_OVERLAPPEDWINDOW = 0x00CF0000;
    /// <summary>
    /// Extended styles go in CreateWindowExW's exStyle argument, apart from the WS_ style bits.
    /// </summary>
    public const uint WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000;
    /// <summary>
    /// 0x80000000 does not fit in an int, so the unchecked cast gives int.MinValue, the value
    /// CreateWindowExW's int position and size arguments expect.
    /// </summary>
    public const int CW_USEDEFAULT = unchecked((int)0x80000000);
    /// <summary>
    /// Commands for ShowWindow.
    /// </summary>
    public const int SW_MAXIMIZE = 3, SW_SHOW = 5, SW_MINIMIZE = 6, SW_RESTORE = 9;
    /// <summary>
    /// Flags are combined with |; NOMOVE, NOSIZE and NOZORDER make SetWindowPos ignore the matching
    /// arguments, so FRAMECHANGED can recalculate the frame alone.
    /// </summary>
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
        SWP_FRAMECHANGED = 0x20, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80;
    /// <summary>
    /// Pseudo-handles for SetWindowPos's after argument, which move the window into or out of the
    /// topmost band.
    /// </summary>
    public const nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    /// <summary>
    /// With LWA_ALPHA, SetLayeredWindowAttributes uses the alpha byte, from 0 for invisible to 255
    /// for opaque, and ignores the colour key.
    /// </summary>
    public const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// Attribute index for DwmSetWindowAttribute, which takes an int of 1 or 0 with it.
    /// </summary>
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    // System metrics, resources and dialogs.
    public const int SM_CXICON = 11, SM_CYSIZEFRAME = 33, SM_CXSMICON = 49, SM_CXPADDEDBORDER = 92;
    /// <summary>
    /// With LR_LOADFROMFILE, LoadImageW reads the name argument as a file path rather than a
    /// resource name.
    /// </summary>
    public const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10;
    /// <summary>
    /// A resource id passed in LoadCursorW's name argument in place of a string.
    /// </summary>
    public const nint IDC_ARROW = 32512;
    /// <summary>
    /// MessageBoxW type flags; MB_YESNO makes it return IDYES or IDNO.
    /// </summary>
    public const uint MB_YESNO = 0x4, MB_ICONINFORMATION = 0x40;
    public const int IDYES = 6;
    /// <summary>
    /// Modifiers for RegisterHotKey; MOD_NOREPEAT stops a held key from sending WM_HOTKEY again and
    /// again.
    /// </summary>
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// TME_NONCLIENT together with TME_LEAVE asks for WM_NCMOUSELEAVE instead of WM_MOUSELEAVE, for
    /// a pointer leaving the frame area.
    /// </summary>
    public const uint TME_LEAVE = 0x2, TME_NONCLIENT = 0x10;

    // Menus.
    public const uint MF_STRING = 0x0, MF_SEPARATOR = 0x800;
    /// <summary>
    /// TPM_RETURNCMD makes TrackPopupMenuEx return the chosen item's id, or 0 when the menu is
    /// dismissed, instead of posting WM_COMMAND.
    /// </summary>
    public const uint TPM_RIGHTBUTTON = 0x2, TPM_BOTTOMALIGN = 0x20, TPM_RETURNCMD = 0x100;

    // Notification area and monitors.
    public const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    /// <summary>
    /// uFlags bits that say which NOTIFYICONDATA fields hold values; NIF_SHOWTIP is needed for the
    /// standard tooltip once version 4 is set.
    /// </summary>
    public const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_SHOWTIP = 0x80;
    /// <summary>
    /// After NIM_SETVERSION with uVersion 4, the callback message carries the event, such as
    /// NIN_SELECT, in the low word of lParam.
    /// </summary>
    public const uint NOTIFYICON_VERSION_4 = 4, NIN_SELECT = 0x400, NIN_KEYSELECT = 0x401;
    /// <summary>
    /// Makes MonitorFromPoint return the nearest monitor instead of zero for a point outside every
    /// monitor.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, matching the native structure
    /// passed by ref or out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and Bottom lie just past the rectangle, so Width and Height are plain differences.
        /// </summary>
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Example: Left 100 and Right 430 give a Width of 330.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// Filled by GetMessageW, then handed by ref to TranslateMessage and DispatchMessageW.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// CharSet.Unicode marshals the string fields as UTF-16 pointers, matching RegisterClassExW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        /// <summary>
        /// cbSize has to hold the structure's marshalled size, as from Marshal.SizeOf, before
        /// RegisterClassExW.
        /// </summary>
        public uint cbSize, style;
        /// <summary>
        /// A raw function pointer, not a delegate, so the delegate it came from has to stay
        /// referenced while the class is used.
        /// </summary>
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        /// <summary>
        /// A null menu name means the class has no menu.
        /// </summary>
        public string? lpszMenuName, lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// A leave request ends once its leave message is posted, so TrackMouseEvent has to be called
    /// again to hear of the next leave.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        public int cbSize;
        public uint dwFlags;
        public nint hwndTrack;
        /// <summary>
        /// Used only with hover tracking; the flags defined here ask for none.
        /// </summary>
        public uint dwHoverTime;
    }

    /// <summary>
    /// ByValTStr fields are fixed inline UTF-16 buffers of SizeConst characters, including the
    /// terminator, so longer text is cut to fit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        /// <summary>
        /// Set to the marshalled size of the whole structure, which tells the shell which layout it
        /// is given.
        /// </summary>
        public int cbSize;
        public nint hWnd;
        /// <summary>
        /// hWnd and uID together name the icon; uCallbackMessage is the message the shell sends to
        /// hWnd for events on it.
        /// </summary>
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>Shares its place with uTimeout.</summary>
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        /// <summary>
        /// These last fields belong to the newest layout, so cbSize taken from this structure
        /// covers them.
        /// </summary>
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    /// <summary>
    /// Names an icon for Shell_NotifyIconGetRect, through hWnd and uID as in NOTIFYICONDATA.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NOTIFYICONIDENTIFIER
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    /// <summary>
    /// rcWork is rcMonitor less the space that taskbars take; cbSize has to be set before
    /// GetMonitorInfoW fills the rest.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    /// <summary>Low 16 bits, sign-extended, so points left of or above the primary monitor stay negative.</summary>
    public static int LoWord(nint value) => (short)(long)value;
    /// <summary>
    /// Shifts bits 16 to 31 down, then the short cast sign-extends them. Example: 0xFFFF0010 gives
    /// LoWord 16 and HiWord -1.
    /// </summary>
    public static int HiWord(nint value) => (short)((long)value >> 16);

    /// <summary>
    /// False when the clipboard cannot be opened, the memory cannot be allocated, or
    /// SetClipboardData refuses it; true once the text is on the clipboard.
    /// </summary>
    public static bool SetClipboardText(nint hwnd, string text)
    {
        // Fails while another window has the clipboard open; nothing here waits and tries again.
        if (!OpenClipboard(hwnd)) return false;
        try
        {
            // Clears what the clipboard held and makes hwnd its owner.
            EmptyClipboard();
            // The clipboard takes the memory over on success; until then it is ours to free.
            int bytes = (text.Length + 1) * sizeof(char);
            // The clipboard needs a moveable global block. Example: "abc" needs (3 + 1) * 2 = 8
            // bytes, the last two for the terminator.
            nint memory = GlobalAlloc(GMEM_MOVEABLE, bytes);
            if (memory == 0) return false;
            nint target = GlobalLock(memory);
            // Copies only the characters; the terminator follows separately.
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            // Writes a zero char at byte offset Length * 2, which is 6 for "abc", ending the
            // string.
            Marshal.WriteInt16(target, text.Length * sizeof(char), 0);
            // The block is unlocked before the system takes it over.
            GlobalUnlock(memory);
            // A nonzero result means the system now owns the memory, so it is not freed on this
            // path.
            if (SetClipboardData(CF_UNICODETEXT, memory) != 0) return true;
            // On failure the block is still ours, so it is freed here.
            GlobalFree(memory);
            return false;
        }
        finally
        {
            // Runs on every path once the clipboard is open, early returns included.
            CloseClipboard();
        }
    }

    /// <summary>
    /// CF_UNICODETEXT is the standard clipboard format for UTF-16 text with a terminating zero.
    /// </summary>
    private const uint CF_UNICODETEXT = 13, GMEM_MOVEABLE = 0x2;

    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);

    /// <summary>
    /// A null name gives the handle of the running executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);

    /// <summary>
    /// Returns the class atom, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern ushort RegisterClassExW(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Returns a positive value for a message, 0 when WM_QUIT is taken, and -1 on error.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] public static extern nint DispatchMessageW(ref MSG msg);
    /// <summary>
    /// Queues the message and returns at once; SendMessageW below waits for the window procedure
    /// and returns its result.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern void PostQuitMessage(int code);
    /// <summary>
    /// Every process asking with the same name gets the same id, in the range 0xC000 to 0xFFFF.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool ScreenToClient(nint hwnd, ref POINT point);
    [DllImport("user32.dll")] public static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    /// <summary>
    /// Acts only on windows with WS_EX_LAYERED.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT e);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// 96 means 100 percent scale, so 144 means 150 percent.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    /// <summary>
    /// Gives the metric as it would be at the given DPI, not the one the process was started at.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);
    /// <summary>
    /// Returns an HRESULT, 0 on success; type 0 asks for the effective DPI.
    /// </summary>
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    /// <summary>
    /// Returns an HRESULT; value is passed by ref together with its size in bytes.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// With a zero proc, each tick posts WM_TIMER to hwnd with id in wParam; calling again with the
    /// same id replaces the timer.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint SetTimer(nint hwnd, nint id, uint elapse, nint proc);
    [DllImport("user32.dll")] public static extern bool KillTimer(nint hwnd, nint id);
    /// <summary>
    /// Fails when the key combination is already registered; each press posts WM_HOTKEY with id in
    /// wParam.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// An icon loaded without LR_SHARED belongs to the caller and is released with DestroyIcon.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern nint LoadCursorW(nint instance, nint name);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    /// <summary>
    /// Each menu from CreatePopupMenu stays until DestroyMenu releases it.
    /// </summary>
    [DllImport("user32.dll")] public static extern nint CreatePopupMenu();
    /// <summary>
    /// With MF_SEPARATOR the text is null and the id is ignored.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool AppendMenuW(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint param);
    [DllImport("user32.dll")] public static extern bool DestroyMenu(nint menu);

    /// <summary>
    /// message is one of the NIM_ values, and data names the icon through hWnd and uID.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATA data);
    /// <summary>
    /// Returns an HRESULT, 0 on success, with the icon's screen rectangle in rect.
    /// </summary>
    [DllImport("shell32.dll")] public static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out RECT rect);
    /// <summary>
    /// Returns an HRESULT, 0 on success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id);
}
