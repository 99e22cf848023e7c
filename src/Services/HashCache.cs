using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalvaDor.Services;

/// <summary>
/// SHA-256 checks of installed files. A file's hash is remembered by full path, size and last
/// write time (hashes.json under <see cref="Settings.DataDir"/>), so an unchanged file isn't
/// hashed again on the next start.
/// </summary>
public static class HashCache
{
    sealed record Entry(long Size, DateTime WriteUtc, string Sha256);

    static readonly object Lock = new();
    static Dictionary<string, Entry>? _entries;
    static string FilePath => Path.Combine(Settings.DataDir, "hashes.json");

    /// <param name="partial">A partial <c>.tmp</c> download: always hashed, never remembered.</param>
    /// <param name="deep">Hash even when a remembered hash fits.</param>
    public static async Task<bool> MatchesAsync(string path, string sha256, bool partial, CancellationToken ct, bool deep = false)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) return false;
        var key = fi.FullName;
        if (!partial && !deep)
            lock (Lock)
                if (Entries().TryGetValue(key, out var e) && e.Size == fi.Length && e.WriteUtc == fi.LastWriteTimeUtc)
                    return e.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase);

        string hash;
        await using (var fs = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
        if (!partial)
            lock (Lock)
            {
                Entries()[key] = new Entry(fi.Length, fi.LastWriteTimeUtc, hash);
                Directory.CreateDirectory(Settings.DataDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_entries));
            }
        return hash.Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    static Dictionary<string, Entry> Entries()
    {
        if (_entries is null)
        {
            try { _entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)); }
            catch { /* missing or unreadable: start empty */ }
            _entries ??= new();
        }
        return _entries;
    }
}
