/*
 * Runs every window of the app on one thread through one registered class, one window procedure
 * and a per-HWND handler table. Start must run first on that thread: it records the thread,
 * registers the class, creates the message window and installs the synchronization context.
 * CreateWindow and CreateChild add handlers, Post queues work from any thread and wakes the
 * message window, and Run pumps messages until WM_QUIT. Dispatch drains queued work, calls the
 * registered handler, and falls back to DefWindowProc when the handler returns null or throws.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TithiPatro;

/// All windows share one window class and one window procedure, which routes each message to the
/// handler registered for its HWND. Work from other threads is queued and run on a hidden message
/// window, which also backs the synchronization context so await continuations resume on this thread.
internal static class Ui
{
    public static nint Instance { get; } = Native.GetModuleHandleW(null);
    public static nint Messages { get; private set; }
    public const string WindowClass = "TithiPatroWindow";

    /// <summary>
    /// Kept in a static field so the function pointer handed to Windows stays valid for the life of
    /// the process.
    /// </summary>
    private static readonly Native.WndProc Proc = Dispatch;
    /// <summary>
    /// A handler returns a result to end processing, or null to pass the message on to
    /// DefWindowProc.
    /// </summary>
    private static readonly Dictionary<nint, Func<uint, nint, nint, nint?>> Handlers = [];
    private static readonly ConcurrentQueue<Action> Work = new();
    /// <summary>
    /// Work message for the message window; Tray's callback uses WM_APP + 2, so the two do not
    /// collide.
    /// </summary>
    private const uint WM_RUN = Native.WM_APP;
    /// <summary>
    /// Managed id of the window thread, which Send compares against to run inline.
    /// </summary>
    private static int threadId;

    public static void Start(Func<uint, nint, nint, nint?> onMessage)
    {
        threadId = Environment.CurrentManagedThreadId;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
            hInstance = Instance,
            hCursor = Native.LoadCursorW(nint.Zero, Native.IDC_ARROW),
            lpszClassName = WindowClass,
        };
        Native.RegisterClassExW(ref wc);
        // Hidden tool window that receives queued work, tray callbacks and timers.
        Messages = Native.CreateWindowExW(
            Native.WS_EX_TOOLWINDOW, WindowClass, "Tithi Patro messages",
            Native.WS_POPUP, 0, 0, 0, 0, nint.Zero, nint.Zero, Instance, nint.Zero);
        Handlers[Messages] = onMessage;
        // Set before anything awaits, so continuations come back to this thread through the queue.
        SynchronizationContext.SetSynchronizationContext(new Context());
    }

    /// Creates a top-level window of the shared class and routes its messages to the handler.
    public static nint CreateWindow(uint exStyle, uint style, string title,
        int x, int y, int w, int h, Func<uint, nint, nint, nint?> handler)
    {
        nint hwnd = Native.CreateWindowExW(exStyle, WindowClass, title, style, x, y, w, h, nint.Zero, nint.Zero, Instance, nint.Zero);
        // The handler is stored only after CreateWindowExW returns, so messages sent during
        // creation get default processing.
        Handlers[hwnd] = handler;
        return hwnd;
    }

    /// Creates a child window of the shared class with its own handler.
    public static nint CreateChild(nint parent, uint exStyle, uint style, Func<uint, nint, nint, nint?> handler)
    {
        nint hwnd = Native.CreateWindowExW(exStyle, WindowClass, "", style | Native.WS_CHILD,
            0, 0, 0, 0, parent, nint.Zero, Instance, nint.Zero);
        Handlers[hwnd] = handler;
        return hwnd;
    }

    /// <summary>
    /// After removal, messages for that HWND go straight to DefWindowProc.
    /// </summary>
    public static void Forget(nint hwnd) => Handlers.Remove(hwnd);

    public static void Post(Action a)
    {
        Work.Enqueue(a);
        // One wake message is posted per item; a drain can empty the queue early, so later wake
        // messages may find nothing, which is harmless.
        Native.PostMessageW(Messages, WM_RUN, nint.Zero, nint.Zero);
    }

    public static void Run()
    {
        // GetMessageW returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (Native.GetMessageW(out Native.MSG msg, nint.Zero, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessageW(ref msg);
        }
    }

    private static nint Dispatch(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            if (msg == WM_RUN && hwnd == Messages)
            {
                // Items queued while draining run in the same pass.
                while (Work.TryDequeue(out Action? action))
                {
                    action();
                }
                return 0;
            }
            if (Handlers.TryGetValue(hwnd, out Func<uint, nint, nint, nint?>? handler) && handler(msg, wParam, lParam) is { } handled)
            {
                return handled;
            }
        }
        catch (Exception error)
        {
            // Exceptions from queued work or handlers are logged, and the message then gets
            // default processing.
            Log.Write($"message {msg:X}", error);
        }
        return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// Synchronization context that posts to the message window, so continuations resume on the
    /// thread that owns the windows.
    private sealed class Context : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => Ui.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            // On the window thread the callback runs inline, since waiting for the queue there
            // would block the thread that drains it.
            if (Environment.CurrentManagedThreadId == threadId)
            {
                d(state);
                return;
            }
            // A callback that throws still sets the event, and its exception is rethrown here on
            // the calling thread.
            using ManualResetEventSlim done = new();
            ExceptionDispatchInfo? failure = null;
            Ui.Post(() =>
            {
                try
                {
                    d(state);
                }
                catch (Exception error)
                {
                    failure = ExceptionDispatchInfo.Capture(error);
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            failure?.Throw();
        }

        /// <summary>
        /// The context holds no state, so one instance serves every copy.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
