/*
 * Hands reminders to the Windows toast notifier as scheduled notifications and shows a brief
 * confirmation toast. Register gives an unpackaged process its app ID and display entries, and
 * Notifier picks the matching notifier for packaged and unpackaged runs. Schedule clears
 * everything already scheduled, then builds toast XML for each future reminder with Xml and adds
 * it, returning how many were added. Copied shows an immediate, silent toast and only logs
 * failures.
 */
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace TithiPatro;

/// Native Windows reminders. The OS delivers scheduled toasts itself, so the schedule survives
/// app exit and reboot.
internal record Toast(string Id, string Title, string Body, string Notes, long At, string Path, string Kind);

internal static class Toasts
{
    public const string AppId = "TithiPatro.App";

    /// Packaged builds use their package identity. Unpackaged builds set an explicit AUMID and
    /// register its display name and icon under the current user.
    public static void Register()
    {
        if (App.Packaged)
        {
            return;
        }
        // The same AppId is passed to CreateToastNotifier in Notifier, so toasts carry the
        // registered name and icon.
        Native.SetCurrentProcessExplicitAppUserModelID(AppId);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{AppId}")!;
        key.SetValue("DisplayName", "Tithi Patro");
        // The icon is looked up in the install directory when installed, otherwise beside the
        // executable, and is registered only if the file exists.
        string icon = Path.Combine(Installer.IsInstalled ? Installer.Dir : AppContext.BaseDirectory, "Assets", "Square44x44Logo.targetsize-256.png");
        if (File.Exists(icon))
        {
            key.SetValue("IconUri", icon);
        }
    }

    private static ToastNotifier Notifier()
        => App.Packaged ? ToastNotificationManager.CreateToastNotifier() : ToastNotificationManager.CreateToastNotifier(AppId);

    public static bool Enabled()
    {
        // In an unpackaged run, a failure to read the setting counts as enabled; in a packaged run
        // the exception reaches the caller.
        try { return Notifier().Setting == NotificationSetting.Enabled; }
        catch (Exception) when (!App.Packaged) { return true; }
    }

    /// Rebuild the whole durable schedule from canonical state. Replacing first prevents snoozes,
    /// edits and deletions from accumulating stale OS entries.
    public static int Schedule(IReadOnlyList<Toast> toasts, JsonElement labels)
    {
        // The label for the open button falls back to "Open" when labels is not an object, lacks
        // "open", or holds null.
        string open = labels.ValueKind == JsonValueKind.Object && labels.TryGetProperty("open", out JsonElement element)
            ? element.GetString() ?? "Open"
            : "Open";
        ToastNotifier notifier = Notifier();
        foreach (ScheduledToastNotification old in notifier.GetScheduledToastNotifications())
        {
            notifier.RemoveFromSchedule(old);
        }
        // Ten seconds of margin: a reminder due in 5 seconds is skipped along with past ones, so a
        // list of three with one such reminder returns 2.
        DateTimeOffset limit = DateTimeOffset.Now.AddSeconds(10);
        int count = 0;
        foreach (Toast toast in toasts)
        {
            DateTimeOffset at = DateTimeOffset.FromUnixTimeMilliseconds(toast.At);
            // Scheduling a time that has already passed throws, so near and past reminders are skipped.
            if (at < limit || Launch.Clean(toast.Path) is null)
            {
                // Reminders whose path Launch.Clean returns null for are also dropped and not
                // counted.
                continue;
            }
            XmlDocument xml = new();
            xml.LoadXml(Xml(toast, open));
            // Id and Tag both take the reminder's own id.
            notifier.AddToSchedule(new ScheduledToastNotification(xml, at) { Id = toast.Id, Tag = toast.Id });
            count++;
        }
        return count;
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quotes and apostrophes with XML entities,
    /// so titles and notes cannot break the markup.
    /// </summary>
    private static string Escape(string s) => SecurityElement.Escape(s);

    private static string Xml(Toast t, string open)
    {
        // The path is percent-encoded into the query, then the whole URI is XML-escaped, so its &
        // becomes &amp; inside the attribute.
        string reminder = Escape("tithipatro://open?path=" + Uri.EscapeDataString(t.Path) + "&from=reminder");
        string notes = string.IsNullOrWhiteSpace(t.Notes)
            ? ""
            : $"<text>{Escape(t.Notes)}</text>";
        string visual = $"<visual><binding template=\"ToastGeneric\"><text>{Escape(t.Title)}</text><text>{Escape(t.Body)}</text>{notes}</binding></visual>";
        // Morning toasts are plain: a click opens the path, with no snooze or buttons.
        if (t.Kind == "morning")
        {
            return $"<toast launch=\"{reminder}\" activationType=\"protocol\">{visual}</toast>";
        }
        // Only "event" reminders get the reminder scenario; other kinds keep the actions without
        // it.
        string scenario = t.Kind == "event" ? " scenario=\"reminder\"" : "";
        // Snooze choices are in minutes with 60 preselected; the system snooze and dismiss actions
        // have empty content, so Windows supplies their labels.
        return $"""
            <toast launch="{reminder}" activationType="protocol"{scenario}>
              {visual}
              <actions>
                <input id="snooze" type="selection" defaultInput="60">
                  <selection id="15" content="15 min"/>
                  <selection id="60" content="1 h"/>
                  <selection id="240" content="4 h"/>
                  <selection id="1440" content="24 h"/>
                </input>
                <action activationType="system" arguments="snooze" hint-inputId="snooze" content=""/>
                <action activationType="protocol" arguments="{reminder}" content="{Escape(open)}"/>
                <action activationType="system" arguments="dismiss" content=""/>
              </actions>
            </toast>
            """;
    }

    /// Short-lived confirmation after a tray copy; it expires after a few seconds.
    public static void Copied(string title, string text)
    {
        try
        {
            XmlDocument xml = new();
            xml.LoadXml($"<toast duration=\"short\"><visual><binding template=\"ToastGeneric\"><text>{Escape(title)}</text><text>{Escape(text)}</text></binding></visual><audio silent=\"true\"/></toast>");
            // Reusing the "copied" tag lets a new confirmation replace an earlier one that is
            // still present.
            Notifier().Show(new ToastNotification(xml)
            {
                Tag = "copied",
                ExpirationTime = DateTimeOffset.Now.AddSeconds(8),
            });
        }
        catch (Exception error)
        {
            Log.Write("copied toast", error);
        }
    }
}
