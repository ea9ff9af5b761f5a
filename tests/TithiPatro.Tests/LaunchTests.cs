using Xunit;

namespace TithiPatro.Tests;

public class LaunchTests
{
    [Fact]
    public void PlainStartAndTray()
    {
        // Setup's module initializer makes the WinRT library lookups throw, so App.Packaged is
        // false here, as in an unpackaged run.
        Assert.False(App.Packaged);
        Assert.Equal(new Launch(null, false, false), Launch.From([]));
        Assert.Equal(new Launch(null, false, true), Launch.From(["--tray"]));
    }

    [Fact]
    public void ToastLinkOpensItsPathAndDropsAtSignIn()
    {
        // The third value stays false when a link comes with --tray, so the link wins over the
        // tray start.
        Assert.Equal(new Launch("/events", true, false), Launch.From(["--tray", "tithipatro://open?path=/events&from=reminder"]));
        Assert.Equal(new Launch("/events", false, false), Launch.From(["tithipatro://open?path=/events&from=other"]));
    }

    [Fact]
    public void WebsiteLinkKeepsNePrefixButNotWebOnlyPages()
    {
        Assert.Equal("/ne/events?m=1", Launch.From(["https://example.com/ne/events?m=1"]).Path);
        Assert.Equal("/apiary", Launch.From(["https://example.com/apiary"]).Path);
        Assert.Null(Launch.From(["https://example.com/ne/api/x"]).Path);
        Assert.Null(Launch.From(["https://example.com/api?x=1"]).Path);
        Assert.Null(Launch.From(["https://example.com/tray"]).Path);
        // A refused argument falls through to the next one.
        Assert.Equal("/events", Launch.From(["https://example.com/admin", "https://example.com/events"]).Path);
    }

    [Theory]
    [InlineData("//evil.com")]
    [InlineData("/a\\b")]
    [InlineData("events")]
    [InlineData("https://evil.com/")]
    [InlineData("")]
    [InlineData(null)]
    public void CleanRefusesAnythingButAHostRelativePath(string? path)
    {
        Assert.Null(Launch.Clean(path));
        // Each refused path, escaped into a toast link, gives a plain launch; null goes in as the
        // empty string.
        Assert.Equal(new Launch(null, false, false), Launch.From(["tithipatro://open?path=" + Uri.EscapeDataString(path ?? "")]));
    }
}
