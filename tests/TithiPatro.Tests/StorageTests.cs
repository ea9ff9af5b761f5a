/*
 * Exercises the storage types against the temporary folders that Setup prepares. HostState
 * round-trips all its fields, falls back to defaults for a file it cannot read, and drops bounds
 * that do not hold four numbers. Schedule answers day, month and label lookups from saved JSON,
 * and parses the file again after its write time changes. Backup writes only into a folder that
 * already exists. The tests share App.State and these files, so they run one at a time.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace TithiPatro.Tests;

public class StorageTests
{
    [Fact]
    public void HostStateRoundTrips()
    {
        // Every value differs from its default, so the load proves that each one is read back.
        new HostState { Tray = true, CloseToTray = false, Hotkey = false, Maximized = true, Lang = "ne", BackupFolder = "/b", Bounds = [1, 2, 300, 400] }.Save();
        var s = HostState.Load();
        Assert.True(s.Tray);
        Assert.False(s.CloseToTray);
        Assert.False(s.Hotkey);
        Assert.True(s.Maximized);
        Assert.Equal("ne", s.Lang);
        Assert.Equal("/b", s.BackupFolder);
        Assert.Equal([1, 2, 300, 400], s.Bounds!);
    }

    [Fact]
    public void HostStateKeepsBoundsOnlyWhenFourAndDefaultsOnBadFile()
    {
        var file = Path.Combine(App.DataDir, "host.json");
        Directory.CreateDirectory(App.DataDir);
        // A bounds array of three numbers is dropped, while the other fields in the same file
        // still load.
        File.WriteAllText(file, """{"tray":true,"bounds":[1,2,3]}""");
        var s = HostState.Load();
        Assert.True(s.Tray);
        Assert.Null(s.Bounds);
        // Unparsable text gives the defaults: tray off, close-to-tray on, language "en".
        File.WriteAllText(file, "not json");
        s = HostState.Load();
        Assert.False(s.Tray);
        Assert.True(s.CloseToTray);
        Assert.Equal("en", s.Lang);
    }

    /// <summary>
    /// Builds {"days":[{"date":d,"tithi":"T"+d},...]}, with one entry for each date given.
    /// </summary>
    static string Days(params string[] dates) => new JsonObject
    {
        ["days"] = new JsonArray([.. dates.Select(d => (JsonNode)new JsonObject { ["date"] = d, ["tithi"] = "T" + d })]),
    }.ToJsonString();

    [Fact]
    public void ScheduleAnswersFromSavedData()
    {
        var today = DateTime.Today;
        var key = today.ToString("yyyy-MM-dd");
        var json = JsonNode.Parse(Days(key, key, today.AddDays(7).ToString("yyyy-MM-dd")))!.AsObject();
        // Today's date appears twice; the first assertion below shows that Today returns the first
        // entry, not the renamed second one.
        json["days"]![1]!["tithi"] = "second";
        json["months"] = new JsonObject { ["2083-01"] = new JsonObject { ["name"] = "Baisakh" } };
        json["labels"] = new JsonObject { ["today"] = "आज" };
        Schedule.Save(json.ToJsonString());

        Assert.Equal("T" + key, (string?)Schedule.Today()?["tithi"]);
        // No entry for tomorrow, so Day gives null.
        Assert.Null(Schedule.Day(today.AddDays(1)));
        Assert.Equal("Baisakh", (string?)Schedule.Month("2083-01")?["name"]);
        Assert.Null(Schedule.Month(null));
        Assert.Equal("आज", Schedule.Label("today", "Today"));
        Assert.Equal("Events", Schedule.Label("events", "Events"));
        // The latest saved date is today plus 7, so 7 days are left.
        Assert.Equal(7, Schedule.DaysLeft());
    }

    [Fact]
    public void ScheduleRereadsAChangedFileAndCopesWithoutData()
    {
        var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        Schedule.Save(Days(DateTime.Today.ToString("yyyy-MM-dd")));
        // Only today is saved, so 0 days are left.
        Assert.Equal(0, Schedule.DaysLeft());

        // The page can write the file itself; a new write time makes the next read parse it again.
        File.WriteAllText(Schedule.FilePath, Days(yesterday));
        // The write time moves a minute ahead so that it surely differs from the write just
        // before.
        File.SetLastWriteTimeUtc(Schedule.FilePath, DateTime.UtcNow.AddMinutes(1));
        // With only yesterday saved, DaysLeft is -1 and Today finds nothing.
        Assert.Equal(-1, Schedule.DaysLeft());
        Assert.Null(Schedule.Today());

        // JSON that is not an object gives 0 days left and the fallback label.
        Schedule.Save("[1,2]");
        Assert.Equal(0, Schedule.DaysLeft());
        Assert.Equal("x", Schedule.Label("today", "x"));
        Schedule.Save("{\"days\":[]}");
        Assert.Equal(0, Schedule.DaysLeft());
    }

    [Fact]
    public void BackupReplacesTheSnapshotOnlyInAnExistingFolder()
    {
        var dir = Directory.CreateTempSubdirectory("tithipatro-backup").FullName;
        var file = Path.Combine(dir, "Tithi Patro backup.json");
        App.State.BackupFolder = null;
        // With no folder set, nothing is written and no exception is thrown.
        Backup.Write("{}");

        App.State.BackupFolder = Path.Combine(dir, "gone");
        Backup.Write("{}");
        // A folder that does not exist is not created.
        Assert.Empty(Directory.GetFileSystemEntries(dir));

        App.State.BackupFolder = dir;
        File.WriteAllText(file, "old");
        Backup.Write("{\"v\":2}");
        Assert.Equal("{\"v\":2}", File.ReadAllText(file));
        // The old snapshot is overwritten in place, leaving exactly one file.
        Assert.Equal([file], Directory.GetFiles(dir));
    }
}
