/*
 * Turns the launcher configuration into the JSON that the frontend reads, by overwriting fields in
 * a deep copy of a template. The template must already have a brand object and at least two
 * themes. The first theme must hold at least two banners, and the second at least one. The first
 * theme receives the branding, servers, banners and maintenance state from the configuration. The
 * second is always enabled, has no servers and is always shown under maintenance. News posts and
 * the announcement are written at the top level, with text cut to fixed lengths by Clamp.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalvaDor.Services;

/// <summary>
/// Merges <see cref="LauncherConfig"/> into a copy of the UI JSON template that the frontend reads.
/// </summary>
public static class UiConfigMapper
{
    public static JsonNode Build(LauncherConfig cfg, JsonNode template, string sourceUrl, string bundledUri)
    {
        // Cloning leaves the caller's template unchanged, so it can be reused for each build.
        var ui = template.DeepClone();
        var a = cfg.Appearance;

        var name = string.IsNullOrWhiteSpace(cfg.ProjectName) ? "RALNETEC" : cfg.ProjectName.Trim();
        var suffix = name.EndsWith(" Online", StringComparison.OrdinalIgnoreCase);
        // "Ralva Online" ends with " Online", so the last 7 characters are cut to give the name
        // "Ralva" and the subtitle "Online". A name such as "Online" without a leading space does
        // not match.
        ui["brand"]!["name"]    = Clamp(suffix ? name[..^7].TrimEnd() : name, 32);
        ui["brand"]!["subtitle"] = suffix ? "Online" : "";
        ui["brand"]!["accent"]  = a.AccentColor;
        // This fallback logo is also used by both themes when they have no logo of their own.
        var logoImage = string.IsNullOrWhiteSpace(a.LogoImage) ? "logo.png" : a.LogoImage;
        ui["brand"]!["logoImage"] = logoImage;
        if (!string.IsNullOrWhiteSpace(a.BackgroundImage)) ui["brand"]!["backgroundUrl"] = a.BackgroundImage;
        if (!string.IsNullOrWhiteSpace(a.LoadingImage))    ui["brand"]!["loadingImage"]   = a.LoadingImage;

        var hassleTheme = ui["themes"]![0]!;
        hassleTheme["brand"]!["accent"] = a.ProjectAccent;
        hassleTheme["logoImage"]        = string.IsNullOrWhiteSpace(a.HassleLogo) ? logoImage : a.HassleLogo;
        if (!string.IsNullOrWhiteSpace(a.HassleImage)) hassleTheme["heroImage"] = a.HassleImage;
        ui["themes"]![1]!["logoImage"]  = string.IsNullOrWhiteSpace(a.ClassicLogo) ? logoImage : a.ClassicLogo;
        if (!string.IsNullOrWhiteSpace(a.ClassicImage)) ui["themes"]![1]!["heroImage"] = a.ClassicImage;

        // A source equal to the bundled sentinel is replaced by the actual bundled URI passed in.
        hassleTheme["sourceDistributor"] = sourceUrl == LauncherConfig.BundledUri ? bundledUri : sourceUrl;
        hassleTheme["source"] = "Release";
        // When Until is set, " Until " and its value are appended to the message, and the combined
        // text is cut to 500 characters.
        hassleTheme["maintenance"] = new JsonObject
        {
            ["enabled"] = cfg.Maintenance.Enabled,
            ["message"] = Clamp(cfg.Maintenance.Message + (string.IsNullOrWhiteSpace(cfg.Maintenance.Until) ? "" : " Until " + cfg.Maintenance.Until), 500)
        };

        // The recommended flag uses the server's own value if set; otherwise only the first
        // configured server is recommended. A server is in maintenance if it is flagged itself or
        // global maintenance is on.
        hassleTheme["servers"] = new JsonArray(cfg.Servers.Select(s =>
        {
            var node = new JsonObject
            {
                ["key"] = $"remote-{s.Id}",
                ["name"] = Clamp(string.IsNullOrWhiteSpace(s.Name) ? $"Server #{s.Id}" : s.Name, 48),
                ["host"] = s.Host,
                ["port"] = s.Port,
                ["maxPlayers"] = Math.Clamp(s.MaxPlayers, 0, 10000),
                ["description"] = Clamp(s.Description, 280),
                ["recommended"] = s.Recommended ?? (s.Id == cfg.Servers[0].Id),
                ["hidden"] = s.Hidden,
                ["maintenance"] = s.Maintenance || cfg.Maintenance.Enabled,
                ["accessRestricted"] = s.AccessRestricted
            };
            // The badge falls back to the theme's crown icon.
            // Empty strings → omit the field.
            if (!string.IsNullOrWhiteSpace(s.IconUrl)) node["iconUrl"] = s.IconUrl;
            // A blank badge falls back to the appearance crown icon. If both are blank, badgeUrl
            // is left out.
            var badge = string.IsNullOrWhiteSpace(s.BadgeUrl) ? a.CrownIcon : s.BadgeUrl;
            if (!string.IsNullOrWhiteSpace(badge)) node["badgeUrl"] = badge;
            if (!string.IsNullOrWhiteSpace(s.CoverImage)) node["coverImage"] = s.CoverImage;
            return node;
        }).ToArray());

        hassleTheme["banners"][0]!["title"] = Clamp(a.WelcomeTitle, 80);
        hassleTheme["banners"][0]!["image"] = string.IsNullOrWhiteSpace(a.HassleImage) ? "hassle-logo.png" : a.HassleImage;
        // The subtitle is only overwritten when it differs from that default text.
        if (a.Subtitle != "Maximum burst play") hassleTheme["banners"][0]!["subtitle"] = Clamp(a.Subtitle, 240);
        if (!string.IsNullOrWhiteSpace(a.HeroImage)) { hassleTheme["banners"][1]!["image"] = a.HeroImage; hassleTheme["banners"][1]!["title"] = Clamp(a.WelcomeTitle, 80); }
        if (cfg.Links.TryGetValue("discord", out var discord)) hassleTheme["banners"][0]!["url"] = discord;

        // Only enabled banners with an image are kept, at most 12. Keys b0, b1 and so on follow
        // positions in this filtered list.
        var banners = a.Banners.Where(b => b.Enabled && !string.IsNullOrWhiteSpace(b.Image)).Take(12).ToArray();
        if (banners.Length > 0)
            hassleTheme["banners"] = new JsonArray(banners.Select((b, i) =>
            {
                var node = new JsonObject
                {
                    ["key"] = "b" + i,
                    ["image"] = b.Image,
                    ["title"] = Clamp(b.Title, 80),
                    ["subtitle"] = Clamp(b.Subtitle, 240),
                    ["eyebrow"] = Clamp(b.Eyebrow, 40),
                    ["linkLabel"] = Clamp(b.LinkLabel, 32),
                    ["dim"] = Math.Clamp(b.Dim, 0, 1),
                    ["position"] = b.Position
                };
                if (!string.IsNullOrWhiteSpace(b.Link)) node["url"] = b.Link;
                return node;
            }).ToArray());
        // Out-of-range intervals are clamped; 1 becomes 3 and 90 becomes 60.
        hassleTheme["bannerIntervalSec"] = Math.Clamp(a.BannerIntervalSec, 3, 60);

        // Classic theme: standard holder art, no servers, shown under maintenance.
        ui["themes"]![1]!["banners"][0]!["image"] = string.IsNullOrWhiteSpace(a.ClassicImage) ? "tron-classic-holder.jpg" : a.ClassicImage;
        ui["themes"]![1]!["enabled"] = true;
        ui["themes"]![1]!["servers"] = new JsonArray();
        ui["themes"]![1]!["maintenance"] = new JsonObject { ["enabled"] = true, ["message"] = Strings.MaintenanceClassicSoon };

        // Pinned posts come first. OrderByDescending is a stable sort, so the configured order is
        // kept within each group, and the post keys are numbered after sorting.
        var posts = cfg.News.Where(n => n.Published && !string.IsNullOrWhiteSpace(n.Title))
                            .OrderByDescending(n => n.Pinned)
                            .Select((n, i) =>
        {
            // The date is first parsed as yyyy-MM-dd in the invariant culture, then by a
            // culture-dependent general parse. If both fail, it shows "Update". Tags outside
            // "news", "Event" and "Patch" become "news", and the comparison is case-sensitive.
            var post = new JsonObject
            {
                ["key"] = "post" + i,
                ["title"] = Clamp(n.Title, 120),
                ["excerpt"] = Clamp(n.Body, 400),
                ["body"] = Clamp(n.Body, 20000),
                ["date"] = DateTime.TryParseExact(n.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("MMMM d, yyyy")
                         : DateTime.TryParse(n.Date, out d) ? d.ToString("MMMM d, yyyy") : "Update",
                ["tag"] = n.Tag is "news" or "Event" or "Patch" ? n.Tag : "news",
                ["themes"] = new JsonArray(),
                ["pinned"] = n.Pinned,
                ["image"] = string.IsNullOrWhiteSpace(n.Image) ? "hassle-logo.png" : n.Image
            };
            if (!string.IsNullOrWhiteSpace(n.Url)) post["link"] = n.Url;
            return post;
        }).ToArray();
        // After this, posts without a link take the configured link keyed by their tag; ??= keeps
        // any link already set.
        ui["news"] = new JsonArray(posts);

        // A post without its own link takes the configured link whose key matches its tag.
        foreach (var post in ui["news"]!.AsArray())
            if (cfg.Links.TryGetValue(post!["tag"]!.GetValue<string>(), out var tagLink) && !string.IsNullOrWhiteSpace(tagLink))
                post["link"] ??= tagLink;

        // The tone is always "info", whatever the configuration says.
        ui["announcement"] = new JsonObject
        {
            ["enabled"] = cfg.Announcement.Enabled,
            ["tone"] = "info",
            ["message"] = Clamp(cfg.Announcement.Text, 300)
        };
        return ui;
    }

    /// <summary>
    /// Clamp cuts text to its first max characters; a 40-character name clamped to 32 keeps
    /// characters 0 to 31.
    /// </summary>
    private static string Clamp(string text, int max)
        => text.Length <= max ? text : text[..max];
}
