/*
 * Runs Installer's plan-then-install flow and HashCache against a DownloadServer that serves a
 * temporary folder. Each test instance makes new temporary folders for the served files and for
 * the install root. Serve writes a file into the served folder and returns a manifest entry with
 * its size and hash, and Manifest wraps the entries with the server's base URL. Tests call
 * PlanAsync first, pass its plan to InstallAsync, and then check the bytes on disk. Dispose stops
 * the server after each test.
 */
using System.Security.Cryptography;
using RalvaDor.Services;
using Stubs;

namespace RalvaDor.Tests;

/// <summary>Install and verify (job 4) against the stand-in download server.</summary>
public sealed class InstallerTests : IDisposable
{
    readonly string _cdn = Directory.CreateTempSubdirectory("ralvador-cdn").FullName;
    readonly DownloadServer _server;
    // Installer.ValidateRelative is written for Windows paths: on Linux the root must end in '\'.
    readonly string _root = Directory.CreateTempSubdirectory("ralvador-game").FullName + "/game\\";

    /// <summary>
    /// Port 0 ties the server to no fixed port, so Manifest reads the address back from BaseUrl.
    /// </summary>
    public InstallerTests() => _server = new DownloadServer(_cdn, 0);

    public void Dispose() => _server.Dispose();

    Installer.FileEntry Serve(string name, byte[] bytes, string? sha256 = null)
    {
        File.WriteAllBytes(Path.Combine(_cdn, name), bytes);
        // The hash defaults to lowercase hex SHA-256 of the bytes. Passing sha256 lets a test
        // serve bytes that do not match their entry.
        return new(name, bytes.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), null!);
    }

    Installer.Manifest Manifest(params Installer.FileEntry[] files) => new("1", _server.BaseUrl, [.. files]);

    static readonly IProgress<Installer.Progress> NoProgress = new Progress<Installer.Progress>();

    [Fact]
    public async Task InstallFetchesWhatIsMissingAndAPlanAfterFindsNothing()
    {
        // Random bytes make any wrong or shortened copy show up in the byte comparison below.
        var exe = RandomNumberGenerator.GetBytes(300_000);
        var installer = new Installer(Installer.BundledManifestUrl, workers: 2);
        var m = Manifest(Serve("game.cmd", exe), Serve("world.txt", "data"u8.ToArray()));

        var plan = await installer.PlanAsync(_root, m, deep: false, null, default);
        // The install root starts out absent, so both served files are planned as missing.
        Assert.Equal(2, plan.Missing.Count);
        await installer.InstallAsync(_root, plan, NoProgress, default);

        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(_root, "game.cmd")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(_root, "world.txt")));
        // A deep plan after the install checks the written files again and finds nothing left to
        // fetch.
        Assert.Empty((await installer.PlanAsync(_root, m, deep: true, null, default)).Missing);
    }

    [Fact]
    public async Task APartialDownloadIsResumed()
    {
        var bytes = RandomNumberGenerator.GetBytes(10_000);
        var file = Serve("big.bin", bytes);
        Directory.CreateDirectory(_root);
        // A .tmp file holding the first 4000 bytes stands in for an interrupted download of
        // big.bin.
        File.WriteAllBytes(Path.Combine(_root, "big.bin.tmp"), bytes[..4000]);
        // The served copy's first part now differs: only a resumed download gives the right hash.
        File.WriteAllBytes(Path.Combine(_cdn, "big.bin"), [.. new byte[4000], .. bytes[4000..]]);

        var installer = new Installer(Installer.BundledManifestUrl);
        var m = Manifest(file);
        await installer.InstallAsync(_root, await installer.PlanAsync(_root, m, false, null, default), NoProgress, default);

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_root, "big.bin")));
        // A finished download leaves no .tmp file behind.
        Assert.False(File.Exists(Path.Combine(_root, "big.bin.tmp")));
    }

    [Fact]
    public async Task BytesThatMissTheHashFailTheInstallAndLeaveNoFile()
    {
        var traces = new List<Installer.Trace>();
        var installer = new Installer(Installer.BundledManifestUrl, trace: t => { lock (traces) traces.Add(t); });
        // The entry's hash differs from the hash of the served bytes, so every download attempt
        // fails verification.
        var m = Manifest(Serve("bad.bin", "served"u8.ToArray(), sha256: new string('0', 64)));

        var plan = await installer.PlanAsync(_root, m, false, null, default);
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(_root, plan, NoProgress, default));

        Assert.False(File.Exists(Path.Combine(_root, "bad.bin")));
        Assert.False(File.Exists(Path.Combine(_root, "bad.bin.tmp")));
        // The last trace reports attempt 3, so the mismatch was tried three times before
        // InstallAsync threw.
        Assert.Equal(3, traces.Last().Attempt);
    }

    [Fact]
    public async Task HashCacheRemembersUnchangedFilesUnlessDeep()
    {
        var path = Path.Combine(_cdn, "cached.bin");
        File.WriteAllText(path, "first");
        var sha = Convert.ToHexString(SHA256.HashData("first"u8)).ToLowerInvariant();
        Assert.True(await HashCache.MatchesAsync(path, sha, false, default));

        // "other" has the same length as "first", and its old write time is put back, so only
        // reading the bytes tells the two contents apart.
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "other");
        File.SetLastWriteTimeUtc(path, written);

        // Without deep, the earlier match for this unchanged-looking file is still reported.
        Assert.True(await HashCache.MatchesAsync(path, sha, false, default));
        // deep: true reads the file again and sees the changed contents.
        Assert.False(await HashCache.MatchesAsync(path, sha, false, default, deep: true));
        Assert.False(await HashCache.MatchesAsync(path, sha, true, default));
    }
}
