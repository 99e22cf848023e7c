using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalvaDor.Services;

/// <summary>
/// Persistent client settings, stored as JSON under %LocalAppData%.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Per-user data root; every settings, log and temp file below is resolved against it, so
    /// changing it orphans existing files.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvaDor");

    /// <summary>Parent of the running build's folder when that folder is the stable install,
    /// otherwise the build folder itself.</summary>
    public static string InstallBase
    {
        get
        {
            // Trims the trailing separator first, because DirectoryInfo.Name of a path ending in a
            // separator is empty and the "stable" check would never match.
            var baseDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            return string.Equals(new DirectoryInfo(baseDir).Name, "stable", StringComparison.OrdinalIgnoreCase)
                ? Directory.GetParent(baseDir)!.FullName
                : AppContext.BaseDirectory;
        }
    }

    /// <summary>Default install path under <see cref="InstallBase"/>.</summary>
    public static string DefaultInstallPath(LauncherConfig cfg) => Path.Combine(InstallBase, "Release");

    /// <summary>
    /// Only composes the path; nothing here creates the folder.
    /// </summary>
    public static string LogsDir => Path.Combine(DataDir, "Logs");

    private static string FilePath => Path.Combine(DataDir, "settings.json");

    public string Nickname { get; set; } = "";
    public string GamePath { get; set; } = "";
    public int ServerId { get; set; }

    /// <summary>
    /// A settings.json that exists but fails to parse is treated as absent, so the registry
    /// fallback runs instead of surfacing the error.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch { /* corrupt file - fall through to detection */ }

        var s = new Settings();
        try
        {
            // The registry value is used only when it passes ValidateNickname, so a bad stored
            // name leaves Nickname empty.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\PerihelionAO");
            if (k?.GetValue("AccountName") is string n && ValidateNickname(n) is null) s.Nickname = n;
        }
        catch { /* HKCU SOFTWARE access denied / missing - launcher continues with empty nickname */ }
        return s;
    }

    /// <summary>
    /// Writes to a sibling .tmp file and then moves it over the target, so an interrupted write
    /// never leaves a half-written settings.json.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Same 3-24 bound as the length check below; the length check runs first so its message is the
    /// one shown.
    /// </summary>
    private static readonly Regex NickRe = new("^[A-Za-z0-9_ -]{3,24}$", RegexOptions.Compiled);

    /// <summary>
    /// Returns a human-readable reason when <paramref name="nick"/> is unusable, or null when it's fine.
    /// </summary>
    public static string? ValidateNickname(string? nick)
    {
        // Also rejects all-space input, which the pattern alone would accept for three or more
        // spaces.
        if (string.IsNullOrWhiteSpace(nick)) return "Nickname is empty.";
        if (nick.Length is < 3 or > 24) return "Nickname must be 3-24 characters.";
        return NickRe.IsMatch(nick) ? null : "Use only letters, digits, spaces, '-' and '_'.";
    }

    /// <summary>Walk up from the launcher exe's folder looking for the game executable - covers running from Release/, a sibling folder, or the repo root.</summary>
    public static string? DetectGamePath(LauncherConfig cfg)
    {
        // The base directory is tried before the working directory, so a match near the exe wins.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            var dir = new DirectoryInfo(start);
            // Checks the start folder and at most three parents; dir becomes null past a drive
            // root, which ends the loop early.
            for (int depth = 0; dir != null && depth < 4; depth++, dir = dir.Parent!)
            {
                foreach (var cand in new[] { dir.FullName, Path.Combine(dir.FullName, "Release"), Path.Combine(dir.FullName, "Updater"), Path.Combine(dir.FullName, "RalvaDor", "Updater") })
                    // A folder that also holds the updater manifest is not a game install.
                    if (File.Exists(Path.Combine(cand, cfg.Game.Executable)) && !File.Exists(Path.Combine(cand, "launcher-updater.json")))
                        return cand;
            }
        }
        // Null means no candidate held the executable; callers must handle the missing install.
        return null;
    }
}

/// <summary>User-facing preferences that persist as JSON in %LocalAppData%
/// (alongside <c>settings.json</c>).</summary>
public sealed class UiSettings
{
    /// <summary>
    /// Shared options; camel-case names are written, and either casing is accepted on read.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,   // hand-edits tolerant
        WriteIndented = true,
    };

    private static string FilePath => Path.Combine(Settings.DataDir, "uisettings.json");

    public string Language { get; set; } = "en";
    public bool CloseToTray { get; set; } = true;
    public string AfterLaunch { get; set; } = "hide";   // hide | close | keep
    public string GraphicsApi { get; set; } = "d3d9";   // d3d9 | ddraw | d3d11
    public bool Animations { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public int Connections { get; set; } = 4;
    public bool AutoUpdate { get; set; } = true;
    public int SpeedLimitMbps { get; set; }
    public string Nickname { get; set; } = "";
    /// <summary>Install folder per server key - each server keeps its own copy under its own folder.</summary>
    public Dictionary<string, string> InstallPaths { get; set; } = new();
    /// <summary>Selection remembered per server key.</summary>
    public Dictionary<string, string> SelectedServer { get; set; } = new();
    /// <summary>Per-server external-client <c>.exe</c> path, used instead of the detected install when
    /// choosing the client to play.</summary>
    public Dictionary<string, string> ExternalLaunchers { get; set; } = new();
    public string LastPage { get; set; } = "home";

    /// <summary>One-time legacy settings import - true once the renderer has pulled <c>localStorage.ralnetec.settings</c>
    /// and merged it into <c>app.settings</c>. Defaults to true so brand-new installs skip the import on
    /// the very first launch (the UI starts from its own defaults); old UiSettings.json files that lack
    /// this field get true on next boot and keep their existing values.</summary>
    public bool LegacyImported { get; set; } = true;

    /// <summary>Opt-out switch for telemetry.</summary>
    public bool Telemetry { get; set; } = true;

    /// <summary>Per-install identifier sent with telemetry.</summary>
    public string InstallId { get; set; } = "";

    /// <summary>
    /// Migration from the old settings runs only when uisettings.json is missing or unreadable; a
    /// present, valid file ignores old.
    /// </summary>
    public static UiSettings Load(Settings old)
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath), Json) ?? new UiSettings();
        }
        catch { }

        // Migrate the existing settings.json keys the moment the new file is absent.
        var s = new UiSettings { Nickname = old.Nickname };
        // Old GamePath becomes the "stable" entry only when non-blank, since Save rejects blank
        // install paths.
        if (!string.IsNullOrWhiteSpace(old.GamePath))
            s.InstallPaths["stable"] = old.GamePath;
        return s;
    }

    /// <summary>Validate and persist. Throws <see cref="InvalidDataException"/>
    /// with a user-readable message when the JSON shape passed by the renderer is invalid
    /// (nickname too long, install path not absolute) so the caller can forward it back to
    /// the renderer toast.</summary>
    public void Save()
    {
        // Out-of-range values are silently reset or clamped, while nickname and path errors throw;
        // only the latter reach the user.
        if (Language is not ("en" or "hu")) Language = "en";
        // Example: Connections 0 is saved as 1, and 12 as 8.
        Connections = Math.Clamp(Connections, 1, 8);
        SpeedLimitMbps = Math.Clamp(SpeedLimitMbps, 0, 10000);
        if (AfterLaunch is not ("hide" or "close" or "keep")) AfterLaunch = "hide";
        if (GraphicsApi is not ("d3d9" or "d3d11" or "ddraw")) GraphicsApi = "d3d9";
        // The check is length only; character rules from Settings.ValidateNickname are not applied
        // here.
        if (Nickname.Length > 24) throw new InvalidDataException("Nickname too long (max 24).");
        // One blank or relative entry fails the whole save and nothing is written.
        foreach (var p in InstallPaths.Values)
            if (string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p))
                throw new InvalidDataException("Install path must be absolute.");
        Directory.CreateDirectory(Settings.DataDir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
