/*
 * Serves requests from a window's page. OnMessage drops messages not from the local origin, then
 * parses an id, a method and optional args. It awaits Run and posts back the id with either a
 * result or an error message. Push sends unrequested event messages over the same channel, and
 * Send logs and swallows any posting failure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace TithiPatro;

/// <summary>The JavaScript contract.</summary>
sealed class Bridge
{
    /// <summary>
    /// The window that owns this bridge; theme, caption, window commands and the review dialog act
    /// on it, while window.mini always targets App.Main.
    /// </summary>
    private readonly WebWindow window;

    public Bridge(WebWindow window) => this.window = window;

    public async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith("https://localhost/", StringComparison.OrdinalIgnoreCase)) return;
        // Declared outside the try so an error reply carries the request id; if parsing fails
        // before the id is read, the reply uses 0.
        var id = 0;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            id = root.GetProperty("id").GetInt32();
            // Cloned so args stays valid independently of the parsed document; when absent it is a
            // default element, and any GetProperty on it throws, becoming an error reply.
            var args = root.TryGetProperty("args", out var a) ? a.Clone() : default;
            var result = await Run(root.GetProperty("method").GetString() ?? "", args);
            Send(new JsonObject { ["id"] = id, ["result"] = result });
        }
        catch (Exception ex)
        {
            Log.Write("bridge", ex);
            Send(new JsonObject { ["id"] = id, ["error"] = ex.Message });
        }
    }

    private async Task<JsonNode?> Run(string method, JsonElement args)
    {
        switch (method)
        {
            case "app.info":
                return new JsonObject
                {
                    ["packaged"] = App.Packaged,
                    ["version"] = App.Version,
                    ["widgets"] = Widgets.Available,
                };
            case "theme":
                window.SetDark(args.GetProperty("dark").GetBoolean());
                return null;

            case "notifications.enabled":
                return Toasts.Enabled();
            case "notifications.schedule":
            {
                // A toast missing a required field throws, failing the whole call before anything
                // is scheduled.
                Toast[] toasts = args.GetProperty("toasts").EnumerateArray().Select(ReadToast).ToArray();
                var labels = args.TryGetProperty("labels", out var l) ? l.Clone() : default;
                return await Task.Run(() => Toasts.Schedule(toasts, labels));
            }

            case "tray.schedule":
                // The raw args text is stored exactly as received.
                Schedule.Save(args.GetRawText());
                App.ScheduleChanged();
                return null;
            case "tray.synced":
                App.SyncDone();
                return null;

            case "host.settings":
                // Assignments happen in order, so a missing field throws after earlier ones have
                // changed App.State but before Save runs.
                App.State.Tray = args.GetProperty("tray").GetBoolean();
                App.State.CloseToTray = args.GetProperty("closeToTray").GetBoolean();
                App.State.Hotkey = args.GetProperty("hotkey").GetBoolean();
                App.State.Lang = args.GetProperty("lang").GetString() ?? "en";
                App.State.Save();
                App.ApplySettings();
                return null;
            case "startup.get":
                return await Startup.Get();
            case "startup.set":
                return await Startup.Set(args.GetProperty("on").GetBoolean());

            case "hotkey.taken":
                return App.HotkeyTaken;
            case "backup.folder":
                return App.State.BackupFolder;
            case "backup.pick":
                return await Backup.Pick(App.Owner);
            case "backup.write":
            {
                var json = args.GetProperty("json").GetString() ?? "";
                await Task.Run(() => Backup.Write(json));
                return null;
            }

            case "window.caption":
                window.TitleBar?.SetButtonsRect(
                    args.GetProperty("x").GetDouble(), args.GetProperty("y").GetDouble(),
                    args.GetProperty("width").GetDouble(), args.GetProperty("height").GetDouble());
                // Returns the window state even when there is no TitleBar and nothing was set.
                return window.State();
            case "window.command":
                window.TitleBar?.Command(args.GetProperty("cmd").GetString() ?? "");
                return null;
            case "window.mini":
                App.Main?.SetMini(args.GetProperty("on").GetBoolean());
                return null;

            case "review":
                return await Review();
            case "open":
                // A path that Launch.Clean rejects or that is missing opens the root page.
                App.OpenMain(Launch.Clean(args.GetProperty("path").GetString()) ?? "/");
                return null;
            default:
                throw new InvalidOperationException($"Unknown method {method}");
        }
    }

    /// <summary>
    /// notes is optional, and kind defaults to "event" when absent or null.
    /// </summary>
    private static Toast ReadToast(JsonElement t) => new(
        t.GetProperty("id").GetString()!, t.GetProperty("title").GetString()!, t.GetProperty("body").GetString()!,
        t.TryGetProperty("notes", out var n) ? n.GetString() : null,
        t.GetProperty("at").GetInt64(), t.GetProperty("path").GetString()!,
        t.TryGetProperty("kind", out var k) ? k.GetString() ?? "event" : "event");

    /// <summary>The store asks for a review, but only when it can be asked: sideloaded copies are not in the store.</summary>
    private async Task<bool> Review()
    {
        if (!App.Packaged) return false;
        var context = Windows.Services.Store.StoreContext.GetDefault();
        // Gives the store request an owner window, which a desktop process needs before the store
        // can show its dialog.
        WinRT.Interop.InitializeWithWindow.Initialize(context, window.Hwnd);
        var result = await context.RequestRateAndReviewAppAsync();
        return result.Status == Windows.Services.Store.StoreRateAndReviewStatus.Succeeded;
    }

    public void Push(string evt, JsonObject data) =>
        Send(new JsonObject { ["event"] = evt, ["data"] = data });

    private void Send(JsonObject message)
    {
        // Nothing is sent while Core is null.
        try { window.Core?.PostWebMessageAsJson(message.ToJsonString()); }
        catch (Exception ex) { Log.Write("send", ex); }
    }
}
