using System.Net;
using System.Security.Cryptography;
using RalvaDor.Services;
using Stubs;

namespace RalvaDor.Tests;

/// <summary>Servers (job 3), self-update (job 7) and the cover-art worker (job 9).</summary>
public class ServiceTests
{
    [Fact]
    public async Task QueryReadsTheStandInServerAndGivesOfflineWhenNothingAnswers()
    {
        using var server = new GameServer(0, "Сервер Ралва", 5, 100, password: true);
        var info = await ServerQuery.QueryAsync("127.0.0.1", server.Port, default);
        Assert.Equal(new ServerInfo(true, "Сервер Ралва", 5, 100, info.PingMs, true), info);

        int silent;
        using (var closed = new GameServer(0, "", 0, 0, false)) silent = closed.Port;
        var offline = await ServerQuery.QueryAsync("127.0.0.1", silent, default);
        Assert.Equal(new ServerInfo(false, "", 0, 0, 0, false), offline);
    }

    static LauncherConfig.LauncherUpdate Release(string version, string url = "https://example.test/RalvaDor.exe") =>
        new() { Version = version, Url = url, Sha256 = new string('a', 64) };

    [Fact]
    public void IsNewerWantsAHigherVersionOverHttpsWithAHash()
    {
        Assert.True(SelfUpdate.IsNewer(Release("9.0.0")));
        Assert.False(SelfUpdate.IsNewer(null));
        Assert.False(SelfUpdate.IsNewer(Release("1.0.0")));
        // A plain http URL, a URL with user credentials and a short hash each make IsNewer false,
        // even with a higher version.
        Assert.False(SelfUpdate.IsNewer(Release("9.0.0", "http://example.test/RalvaDor.exe")));
        Assert.False(SelfUpdate.IsNewer(Release("9.0.0", "https://user:pw@example.test/RalvaDor.exe")));
        Assert.False(SelfUpdate.IsNewer(new() { Version = "9.0.0", Url = "https://example.test/a", Sha256 = "abc" }));
    }

    [Fact]
    public void ValidateFileChecksHashProductAndVersion()
    {
        var dll = typeof(SelfUpdate).Assembly.Location;
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll)));
        // The uppercase hex from ToHexString is accepted. The hash is checked before the version,
        // so a wrong hash reports the SHA message.
        SelfUpdate.ValidateFile(dll, new() { Version = "1.0.0", Sha256 = sha });
        Assert.Equal("SHA-256 mismatch", Assert.Throws<InvalidDataException>(
            () => SelfUpdate.ValidateFile(dll, new() { Version = "1.0.0", Sha256 = new string('0', 64) })).Message);
        Assert.Equal("FileVersion mismatch", Assert.Throws<InvalidDataException>(
            () => SelfUpdate.ValidateFile(dll, new() { Version = "2.0.0", Sha256 = sha })).Message);
    }

    [Fact]
    public void ReplaceSwapsTheExeAndRollsBackWhenTheNewOneIsMissing()
    {
        var dir = Directory.CreateTempSubdirectory("ralvador-update").FullName;
        var exe = Path.Combine(dir, "RalvaDor.exe");
        File.WriteAllText(exe, "current");
        // A missing new file throws, and the current exe is left as it was with no .old copy.
        Assert.ThrowsAny<IOException>(() => SelfUpdate.Replace(exe, Path.Combine(dir, "missing.new")));
        Assert.Equal("current", File.ReadAllText(exe));
        Assert.False(File.Exists(exe + ".old"));

        File.WriteAllText(exe + ".new", "newer");
        // After a successful swap, the previous contents stay in the .old file.
        SelfUpdate.Replace(exe, exe + ".new");
        Assert.Equal("newer", File.ReadAllText(exe));
        Assert.Equal("current", File.ReadAllText(exe + ".old"));
    }

    [Fact]
    public async Task WorkerPrintsItsEndpointAndEndsWithItsInput()
    {
        var (stdin, stdout) = (Console.In, Console.Out);
        var output = new StringWriter();
        // Empty standard input lets the worker reach end of input and return 0 after printing its
        // loopback address.
        Console.SetIn(new StringReader(""));
        Console.SetOut(output);
        try { Assert.Equal(0, await MusicCoverWorker.RunAsync(["cP"])); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
        Assert.StartsWith("http://127.0.0.1:", output.ToString());

        await using var service = new MusicCoverService(Directory.CreateTempSubdirectory("ralvador-covers").FullName);
        using var http = new HttpClient();
        var root = new Uri(service.Endpoint).GetLeftPart(UriPartial.Authority);
        // The root address is taken from the Endpoint's scheme, host and port. A key with no cover
        // gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(root + "/cover-key")).StatusCode);
    }
}
