/*
 * Updates the running executable in place. ApplyAsync first gates the release with IsNewer, then
 * streams the download to a sibling ".new" file and checks it with ValidateFile. Replace then
 * swaps it in, and the process starts the new file and exits. Both the ".new" and ".old" names
 * come from Environment.ProcessPath. CleanupOld removes the ".old" file that Replace leaves
 * behind.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RalvaDor.Services;

/// <summary>
/// Клиентская side-by-side замена exe: скачать по HTTPS в ту же папку,
/// проверить size + SHA-256 manifest'а + файловую версию новее запущенной,
/// rename-replace (на Windows можно переименовать запущенный exe) и
/// перезапустить. Старый exe удаляется следующим запуском (CleanupOld).
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// Falls back to 1.0 when the assembly has no version, so IsNewer always has something to
    /// compare against.
    /// </summary>
    public static Version Current => (typeof(SelfUpdate).Assembly.GetName().Version
                                      ?? new Version(1, 0));

    /// <summary>Удалить old-хвост предыдущего обновления (best-effort).</summary>
    public static void CleanupOld()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is not null && File.Exists(exe + ".old"))
                File.Delete(exe + ".old");
        }
        catch { /* занят — удалится позже */ }
    }

    /// <summary>Strict newer-only: более высокая версия + валидный https+sha.</summary>
    public static bool IsNewer(LauncherConfig.LauncherUpdate? u)
    {
        // The comparison is strict: a release equal to Current is rejected, so 1.4.0 against a
        // running 1.4.0 returns false.
        if (u is null || !Version.TryParse(u.Version, out Version? rel) || rel <= Current)
            return false;
        // Only absolute HTTPS URLs without embedded credentials pass. The hash must be exactly 64
        // hex characters, the length of a hex SHA-256 digest, which ValidateFile later compares
        // case-insensitively.
        return Uri.TryCreate(u.Url, UriKind.Absolute, out Uri? uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && string.IsNullOrEmpty(uri.UserInfo)
               && Regex.IsMatch(u.Sha256 ?? "", "^[0-9A-Fa-f]{64}$");
    }

    /// <summary>Синхронная проверка скачанного файла ДО его запуска/замены.</summary>
    public static void ValidateFile(string path, LauncherConfig.LauncherUpdate release)
    {
        using (FileStream fs = File.OpenRead(path))
        {
            long min = 512, max = 512L * 1024 * 1024;
            // Rejects files under 512 bytes or over 512 MiB, and anything that does not start with
            // the "MZ" executable signature.
            if (fs.Length < min || fs.Length > max || fs.ReadByte() != 0x4D || fs.ReadByte() != 0x5A)
                throw new InvalidDataException("not exe");
            // The two signature bytes were already read, so the stream is rewound to hash the
            // whole file.
            fs.Position = 0;
            string sha = Convert.ToHexString(SHA256.HashData(fs));
            if (!sha.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 mismatch");
        }

        FileVersionInfo fv = FileVersionInfo.GetVersionInfo(path);
        if (fv.ProductName != "RalvaDor" ||
            !Version.TryParse((fv.ProductVersion ?? "").Split('+')[0], out Version? actual) ||
            !Version.TryParse(release.Version, out Version? expected) ||
            actual != expected)
            throw new InvalidDataException("FileVersion mismatch");
    }

    /// <summary>Замена запущенного exe: current → .old, new → current, с откатом.</summary>
    public static void Replace(string exe, string downloaded)
    {
        string old = exe + ".old";
        // Overwriting is allowed so that a ".old" file CleanupOld could not delete does not block
        // the swap.
        File.Move(exe, old, true);
        try { File.Move(downloaded, exe); }
        catch
        {
            // The original is restored only if the new file did not land, and the error is
            // rethrown either way.
            if (!File.Exists(exe)) File.Move(old, exe); // rollback
            throw;
        }
    }

    /// <summary>Полный цикл: скачать → валидировать → заменить → запустить → выйти.</summary>
    public static async Task ApplyAsync(
        LauncherConfig.LauncherUpdate u, IProgress<double> progress, CancellationToken ct)
    {
        if (!IsNewer(u)) throw new InvalidDataException("not newer");
        string? exe = Environment.ProcessPath;
        if (exe is null) throw new InvalidOperationException("no exe path");
        string tmp = exe + ".new";
        using (HttpClient hc = new() { Timeout = TimeSpan.FromMinutes(10) })
        using (HttpResponseMessage resp =
               await hc.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // A missing Content-Length yields 0, which skips the header size check and turns off
            // progress reporting.
            long total = resp.Content.Headers.ContentLength ?? 0, got = 0;
            if (total > 512L * 1024 * 1024) throw new InvalidDataException("too big");
            await using (Stream s = await resp.Content.ReadAsStreamAsync(ct))
            await using (FileStream fs = File.Create(tmp))
            {
                byte[] buf = new byte[256 * 1024];
                int n;
                while ((n = await s.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Streamed bytes are capped separately because the header can be absent or
                    // understate the size.
                    if (got > 512L * 1024 * 1024) throw new InvalidDataException("too big");
                    if (total > 0) progress.Report((double)got / total);
                }
            }
        }
        // Runs only after the file stream is disposed. A file that fails validation is deleted and
        // never reaches Replace.
        try { ValidateFile(tmp, u); }
        catch { File.Delete(tmp); throw; }
        Replace(exe, tmp);
        // ProcessPath now names the replaced file, so this starts the new version before the
        // current process exits.
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        Environment.Exit(0);
    }
}
