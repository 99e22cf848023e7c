/*
 * Checks the launcher's self-contained pieces. UiConfigMapper turns a LauncherConfig and the
 * embedded ui-template.json into the home-view JSON. Other tests cover nickname validation,
 * UiSettings load, migration and save rules, and the timing of GameLifetime.ExitState. Template
 * parses the resource again on each call, so no node tree is shared between tests. The settings
 * test writes under Settings.DataDir, which TestData points at a temporary folder.
 */
using System.Text.Json.Nodes;
using RalvaDor.Services;

namespace RalvaDor.Tests;

/// <summary>The home view, servers, play and settings jobs, through the services as MainWindow joins them.</summary>
public class LauncherTests
{
    static JsonNode Template()
    {
        using var s = typeof(UiConfigMapper).Assembly.GetManifestResourceStream("ui-template.json")!;
        return JsonNode.Parse(s)!;
    }

    [Fact]
    public void ShippedConfigAndTemplateBuildTheHomeView()
    {
        var cfg = LauncherConfig.LoadLocal();
        var ui = UiConfigMapper.Build(cfg, Template(), cfg.Game.ManifestUrl, Installer.BundledManifestUrl);

        Assert.Equal("RalvaDor", (string)ui["brand"]!["name"]!);
        Assert.Equal("Online", (string)ui["brand"]!["subtitle"]!);
        var theme = ui["themes"]![0]!;
        var server = Assert.Single(theme["servers"]!.AsArray())!;
        Assert.Equal("remote-1", (string)server["key"]!);
        Assert.Equal(7777, (int)server["port"]!);
        // With the shipped config these arguments give the bundled manifest URL. The next test
        // shows that a given manifest URL is used instead.
        Assert.Equal(Installer.BundledManifestUrl, (string)theme["sourceDistributor"]!);
        Assert.Equal(2, theme["banners"]!.AsArray().Count);
    }

    [Fact]
    public void MapperSplitsNameReplacesBannersAndOrdersNews()
    {
        var cfg = new LauncherConfig { ProjectName = "Elne" };
        cfg.Servers.Add(new LauncherConfig.ServerConfig { Id = 3, Host = "127.0.0.1", Port = 1 });
        // Only the first banner survives: the second is disabled and the third has no image. Its
        // Link comes out as "url".
        cfg.Appearance.Banners.AddRange([
            new() { Image = "a.png", Title = "A", Link = "https://example.test/a" },
            new() { Image = "b.png", Enabled = false },
            new() { Title = "no image" }]);
        // Draft is dropped as unpublished. Pinned comes first, and the pinned post's tag comes out
        // as "news". Old's ISO date is shown as month name, day and year.
        cfg.News.AddRange([
            new() { Title = "Old", Tag = "Patch", Date = "2026-01-02" },
            new() { Title = "Pinned", Pinned = true, Tag = "other" },
            new() { Title = "Draft", Published = false },
            new() { Title = "Own", Tag = "Patch", Url = "https://example.test/own" }]);
        // A link keyed by tag serves news posts without their own Url. Old gets this link, while
        // Own keeps its own Url.
        cfg.Links["Patch"] = "https://example.test/patches";

        var ui = UiConfigMapper.Build(cfg, Template(), "https://example.test/m.json", Installer.BundledManifestUrl);

        Assert.Equal("Elne", (string)ui["brand"]!["name"]!);
        Assert.Equal("", (string)ui["brand"]!["subtitle"]!);
        var theme = ui["themes"]![0]!;
        Assert.Equal("https://example.test/m.json", (string)theme["sourceDistributor"]!);
        // The only configured server is marked recommended.
        Assert.True((bool)theme["servers"]![0]!["recommended"]!);
        var banner = Assert.Single(theme["banners"]!.AsArray())!;
        Assert.Equal("A", (string)banner["title"]!);
        Assert.Equal("https://example.test/a", (string)banner["url"]!);
        var news = ui["news"]!.AsArray();
        Assert.Equal(["Pinned", "Old", "Own"], news.Select(p => (string)p!["title"]!));
        Assert.Equal("news", (string)news[0]!["tag"]!);
        Assert.Equal("January 2, 2026", (string)news[1]!["date"]!);
        Assert.Equal("https://example.test/patches", (string)news[1]!["link"]!);
        Assert.Equal("https://example.test/own", (string)news[2]!["link"]!);
    }

    [Theory]
    [InlineData("Player_1", null)]
    [InlineData("   ", "Nickname is empty.")]
    [InlineData("ab", "Nickname must be 3-24 characters.")]
    [InlineData("bad!name", "Use only letters, digits, spaces, '-' and '_'.")]
    public void ValidateNicknameGivesTheReason(string nick, string? reason) =>
        Assert.Equal(reason, Settings.ValidateNickname(nick));

    [Fact]
    public void UiSettingsSaveClampsAndRefusesRelativePaths()
    {
        var file = Path.Combine(Settings.DataDir, "uisettings.json");
        // With no uisettings.json yet, Load takes the nickname from the old Settings and puts
        // GamePath under the "stable" install path.
        var migrated = UiSettings.Load(new Settings { Nickname = "Old_Nick", GamePath = "/games/old" });
        Assert.Equal("Old_Nick", migrated.Nickname);
        Assert.Equal("/games/old", migrated.InstallPaths["stable"]);

        var ui = new UiSettings { Connections = 12, SpeedLimitMbps = -5, AfterLaunch = "explode" };
        ui.InstallPaths["relative"] = "games/here";
        // A relative install path makes Save throw before anything is written, so the file still
        // does not exist.
        var error = Assert.Throws<InvalidDataException>(ui.Save);
        Assert.Equal("Install path must be absolute.", error.Message);
        Assert.False(File.Exists(file));

        ui.InstallPaths["relative"] = "/games/here";
        // Save clamps the values: 12 connections become 8, a speed limit of -5 becomes 0, and an
        // unknown AfterLaunch becomes "hide".
        ui.Save();
        var saved = UiSettings.Load(new Settings());
        Assert.Equal(8, saved.Connections);
        Assert.Equal(0, saved.SpeedLimitMbps);
        Assert.Equal("hide", saved.AfterLaunch);
        Assert.Equal("/games/here", saved.InstallPaths["relative"]);
    }

    [Fact]
    public void ExitStateClosesOnlyAfterTheGraceThatFollowsASighting()
    {
        var never = new GameLifetime.ExitState();
        // Without a sighting, Tick never reports the game as closed, even after 100000.
        Assert.False(never.Tick(0, false));
        Assert.False(never.Tick(100_000, false));

        var state = new GameLifetime.ExitState();
        // Seen at 0 and gone from 3000 on, the game counts as closed at 11000 but not at 10999. A
        // new sighting at 12000 starts the wait again.
        Assert.False(state.Tick(0, true));
        Assert.False(state.Tick(3000, false));
        Assert.False(state.Tick(10_999, false));
        Assert.True(state.Tick(11_000, false));
        Assert.False(state.Tick(12_000, true));
        Assert.False(state.Tick(13_000, false));
    }
}
