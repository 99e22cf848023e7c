using System.IO;
using System.Text.Json;

namespace RalvaDor.Services;

/// <summary>
/// The launcher's own config, launcher-updater.json beside the exe: project, appearance,
/// servers, news, the game and the launcher's update entry.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>Manifest URL meaning "the manifest bundled in the exe".</summary>
    public const string BundledUri = "bundled";

    public string ProjectName { get; set; } = "";
    public AppearanceConfig Appearance { get; set; } = new();
    public MaintenanceConfig Maintenance { get; set; } = new();
    public List<ServerConfig> Servers { get; set; } = new();
    public Dictionary<string, string> Links { get; set; } = new();
    public List<NewsPost> News { get; set; } = new();
    public AnnouncementConfig Announcement { get; set; } = new();
    public GameConfig Game { get; set; } = new();
    /// <summary>The launcher's own newer release, or null.</summary>
    public LauncherUpdate? Update { get; set; }

    /// <summary>Reads launcher-updater.json from the exe's folder; throws when it is missing or bad.</summary>
    public static LauncherConfig LoadLocal()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher-updater.json");
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), UiSettings.Json)
               ?? throw new InvalidDataException("launcher-updater.json is empty.");
    }

    public sealed class LauncherUpdate
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    public sealed class GameConfig
    {
        public string Executable { get; set; } = "";
        public string ManifestUrl { get; set; } = BundledUri;
    }

    public sealed class AppearanceConfig
    {
        public string AccentColor { get; set; } = "";
        public string ProjectAccent { get; set; } = "";
        public string LogoImage { get; set; } = "";
        public string BackgroundImage { get; set; } = "";
        public string LoadingImage { get; set; } = "";
        public string HassleLogo { get; set; } = "";
        public string HassleImage { get; set; } = "";
        public string ClassicLogo { get; set; } = "";
        public string ClassicImage { get; set; } = "";
        public string HeroImage { get; set; } = "";
        public string CrownIcon { get; set; } = "";
        public string WelcomeTitle { get; set; } = "";
        /// <summary>The default keeps the template's own subtitle (see UiConfigMapper).</summary>
        public string Subtitle { get; set; } = "Maximum burst play";
        public int BannerIntervalSec { get; set; } = 8;
        public List<Banner> Banners { get; set; } = new();
    }

    public sealed class Banner
    {
        public bool Enabled { get; set; } = true;
        public string Image { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Eyebrow { get; set; } = "";
        public string LinkLabel { get; set; } = "";
        public string Link { get; set; } = "";
        public double Dim { get; set; }
        public string Position { get; set; } = "";
    }

    public sealed class MaintenanceConfig
    {
        public bool Enabled { get; set; }
        public string Message { get; set; } = "";
        public string Until { get; set; } = "";
    }

    public sealed class ServerConfig
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public int MaxPlayers { get; set; }
        public string Description { get; set; } = "";
        public bool? Recommended { get; set; }
        public bool Hidden { get; set; }
        public bool Maintenance { get; set; }
        public bool AccessRestricted { get; set; }
        public string IconUrl { get; set; } = "";
        public string BadgeUrl { get; set; } = "";
        public string CoverImage { get; set; } = "";
    }

    public sealed class NewsPost
    {
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string Date { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Image { get; set; } = "";
        public string Url { get; set; } = "";
        public bool Published { get; set; } = true;
        public bool Pinned { get; set; }
    }

    public sealed class AnnouncementConfig
    {
        public bool Enabled { get; set; }
        public string Text { get; set; } = "";
    }
}
