using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RalvaDor.Services;

/// <summary>
/// Downloads the game from a JSON manifest of { version, baseUrl, files[] }.
///
/// Plan first (diff the manifest against what's on disk, verifying anything that
/// exists at the right size by SHA-256), then download only what's missing with a worker pool.
/// Partial downloads sit beside their file as <c>.tmp</c> and count as already done, so an
/// interrupted run only fetches the gaps next time.
/// </summary>
public sealed partial class Installer
{
  static readonly HttpClient Http = Make();

  static HttpClient Make()
  {
    var h = new HttpClient(new SocketsHttpHandler {
      // Bodies are taken exactly as served, so sizes and hashes match the manifest.
      AutomaticDecompression = DecompressionMethods.None,
      MaxConnectionsPerServer = 10,
      PooledConnectionLifetime = TimeSpan.FromMinutes(5),
      ConnectTimeout = TimeSpan.FromSeconds(15),
    }) {
      // No Timeout: multi-GB bodies legitimately take longer than any fixed ceiling.
      Timeout = Timeout.InfiniteTimeSpan,
    };
    h.DefaultRequestHeaders.UserAgent.ParseAdd(
      "RalvaDor/" + typeof(Installer).Assembly.GetName().Version);
    return h;
  }
  /// <summary>The manifest shipped inside the launcher exe, so the first run works offline. It has the
  /// same schema as a hosted one.</summary>
  public const string BundledManifestUrl = "bundled://hassle";

  readonly string ManifestUrl;
  readonly int Workers;
  readonly long BytesPerSecond;

  /// <param name="manifestUrl"><see cref="BundledManifestUrl"/>, or an http(s) URL serving the manifest.</param>
  /// <param name="workers">Parallel downloads, 1 to 8.</param>
  public Installer(string manifestUrl, int workers = 4, int speedLimitMbps = 0,
                  Action<Trace>? trace = null)
  {
    ManifestUrl     = manifestUrl;
    // More workers than 8 or fewer than 1 are clamped into that range.
    Workers         = Math.Clamp(workers, 1, 8);
    // Megabytes are turned into bytes in long arithmetic. 10 gives 10 × 1024 × 1024 = 10,485,760
    // B/s; 0 means unlimited.
    BytesPerSecond  = Math.Clamp(speedLimitMbps, 0, 10_000) * 1024L * 1024;
    _trace          = trace;
  }

  /// <summary>What the manifest says to fetch: relative paths (no drive colon, no '..'), sizes,
  /// lowercase-hex SHA-256, and optionally an absolute http(s) URL per file.</summary>
  public sealed record Manifest(string Version, string BaseUrl, List<FileEntry> Files)
  {
    public long TotalSize => Files.Sum(f => f.Size);
  }

  /// <param name="Path">Relative to the install root, forward slashes.</param>
  /// <param name="Url">Absolute http(s) URL, or null.</param>
  public sealed record FileEntry(string Path, long Size, string Sha256, string Url);

  /// <summary>What the installer did and where it stands.</summary>
  public sealed record Progress(long Done, long Total, double BytesPerSecond, int FilesLeft, string Stage)
  {
    /// <summary>
    /// With a Total of 0 the fraction is 0 rather than a division by zero.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;

    /// <summary>
    /// Null while the speed is at most 1 B/s, so no huge or infinite ETA is shown.
    /// </summary>
    public TimeSpan? Eta => BytesPerSecond > 1 ? TimeSpan.FromSeconds((Total - Done) / BytesPerSecond) : null;
  }

  public sealed record Plan(Manifest Manifest, List<FileEntry> Missing, long MissingBytes);

  /// <param name="Code">Machine-readable code of the step.</param>
  public sealed record Trace(string Code, string File, int Attempt, Exception? Error);

  /// <summary>Where each step reports what happened.</summary>
  readonly Action<Trace>? _trace;

  public bool Configured => ManifestUrl == BundledManifestUrl
      || (Uri.TryCreate(ManifestUrl, UriKind.Absolute, out var u) && u.Scheme is "https" or "http");

  /// <param name="ct">Linked with our own 20 s ceiling.</param>
  public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
  {
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // The 20 s ceiling covers the bundled read as well as the network fetch.
    cts.CancelAfter(TimeSpan.FromSeconds(20));

    string json;
    if (ManifestUrl == BundledManifestUrl)
    {
      using var s = typeof(Installer).Assembly.GetManifestResourceStream("game-manifest.json")
                    ?? throw new InvalidDataException("no_bundled_manifest");
      using var rdr = new StreamReader(s);
      json = await rdr.ReadToEndAsync(cts.Token);
    }
    else
      json = await Http.GetStringAsync(ManifestUrl, cts.Token);

    var m = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions
    { PropertyNameCaseInsensitive = true })
      ?? throw new InvalidDataException("empty_manifest");
    if (m.Files is null || m.Files.Count == 0) throw new InvalidDataException("empty_manifest");

    if (!Uri.TryCreate(m.BaseUrl, UriKind.Absolute, out var b) || b.Scheme is not ("http" or "https"))
      throw new InvalidDataException("manifest_scheme");

    // The manifest is supply-chain input: validate it fully before any path or URL
    // from it is trusted. A file URL, when present, must be an absolute http(s) URL.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var f in m.Files)
    {
      ValidateRelative(Path.GetTempPath(), f.Path); // path only; also full-path traversal guard
      // Slashes are unified before the case-insensitive set sees the path, so "a/B" and "A\b"
      // count as the same file and are rejected as a duplicate.
      if (f.Size < 0 || !Regex.IsMatch(f.Sha256 ?? "", "^[0-9a-f]{64}$") || !seen.Add(f.Path.Replace('/', '\\')))
        throw new InvalidDataException("manifest_invalid_entry:" + f.Path);
      if (f.Url is not null && !(Uri.TryCreate(f.Url, UriKind.Absolute, out var u) && u.Scheme is "https" or "http"))
        throw new InvalidDataException("manifest_invalid_url:" + f.Path);
    }
    // Enumerable.Sum over long is checked, so summing here throws on a wrapped total now, before
    // any size check or progress math relies on it.
    _ = m.TotalSize; // overflow-checked: a forged manifest cannot wrap the sum negative
    return m;
  }

  /// <summary>Splits the file list into what's already correct and what needs fetching.
  /// Files that exist at the right size are verified by hash.</summary>
  public async Task<Plan> PlanAsync(string root, Manifest m, bool deep, IProgress<Progress>? progress, CancellationToken ct)
  {
    var missing = new List<FileEntry>();
    long have = 0;
    var total = m.TotalSize;
    var sw = Stopwatch.StartNew();

    foreach (var f in m.Files)
    {
      ct.ThrowIfCancellationRequested();
      var dest = ValidateRelative(root, f.Path);
      // A file of the wrong size is fetched again without being hashed.
      var exists = new FileInfo(dest) is { Exists: true } fi && fi.Length == f.Size;
      if (!exists || !await HashCache.MatchesAsync(dest, f.Sha256, false, ct, deep))
        missing.Add(f);

      // Every file's size is counted, correct or not, so this tracks checking progress rather than
      // bytes already good.
      have += f.Size;
      progress?.Report(new Progress(have, total, have / Math.Max(0.001, sw.Elapsed.TotalSeconds), missing.Count, "checking"));
    }

    return new Plan(m, missing, missing.Sum(f => f.Size));
  }

  /// <summary>Fetches and installs everything in <paramref name="plan"/>.</summary>
  /// <remarks>
  /// Workers pull from a shared queue, largest first: an 8 GB pak must never sit idle while
  /// the rest of the pool waits on it at the end. Progress speed is measured over the last 4 s
  /// by <see cref="SpeedMeter"/>.
  /// </remarks>
  public async Task InstallAsync(string root, Plan plan, IProgress<Progress> progress, CancellationToken ct)
  {
    Directory.CreateDirectory(root);
    var alreadyDone = SizeOnDisk(root, plan.Missing);
    // Bytes already held in partial .tmp files are not counted again against free space.
    var total = plan.MissingBytes - alreadyDone;

    // Refuse a download that cannot fit, with the numbers.
    var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
    // Keeps a 512 MiB margin free beyond the download itself.
    const long reserve = 512L << 20;
    if (drive.AvailableFreeSpace < total + reserve)
      throw new IOException($"Not enough free space on {drive.Name}: need {Format.Bytes(total)} more, have only {Format.Bytes(drive.AvailableFreeSpace)}");

    var done      = alreadyDone;
    var remaining = plan.Missing.Count;
    var speed     = new SpeedMeter();
    // Largest files go first, so the biggest download never starts last and leaves the other
    // workers idle at the end.
    var byDescSize = new ConcurrentQueue<FileEntry>(plan.Missing.OrderByDescending(f => f.Size));
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    var throttle  = new BandwidthThrottle(BytesPerSecond);

    async Task Worker()
    {
      try
      {
        while (byDescSize.TryDequeue(out var f))
        {
          await DownloadOneAsync(root, plan.Manifest, f,
            n => { Interlocked.Add(ref done, n); speed.RecordBytes(n); },
            throttle, cts.Token);
          Interlocked.Decrement(ref remaining);
        }
      }
      catch { cts.Cancel(); throw; } // one dead file kills the install; peers stop at their next request
    }

    var workers = Enumerable.Range(0, Workers).Select(_ => Task.Run(Worker)).ToList();
    var all     = Task.WhenAll(workers);

    while (!all.IsCompleted)
    {
      progress.Report(new Progress(Interlocked.Read(ref done), plan.MissingBytes, speed.CurrentRate, remaining, "installing"));
      // Progress refreshes every 250 ms at most, and immediately once all workers end.
      await Task.WhenAny(all, Task.Delay(250));
      // Cancels the peers as soon as any worker faults, instead of waiting for each of them to
      // finish its current file.
      if (all.IsFaulted) cts.Cancel();
    }
    await all; // rethrow a worker's failure instead of reporting a half install as done
    progress.Report(new Progress(plan.MissingBytes, plan.MissingBytes, 0, 0, "finishing"));
  }

  // ── Safety ───────────────────────────────────────────────────────────────

  /// <summary>Resolves a manifest path under <paramref name="root"/>, rejecting anything that escapes it.</summary>
  static string ValidateRelative(string root, string rel)
  {
    // Empty segments, trailing dots or spaces, and reserved device names are rejected because
    // Windows resolves them differently from how they are written.
    if (string.IsNullOrWhiteSpace(rel) || rel.Contains(':') || rel.IndexOfAny(['\0', '*', '?', '"', '<', '>', '|']) >= 0 ||
        rel.Replace('\\', '/').Split('/').Any(s => Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase) || s.Length == 0 || s.EndsWith(' ') || s.EndsWith('.')))
      throw new InvalidDataException("unsafe_manifest_path:" + rel);

    var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
    // The trailing separator is appended so that a sibling like "C:\game2" does not pass as lying
    // under "C:\game".
    if (!dest.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("unsafe_manifest_path:" + rel);

    return dest;
  }

  /// <summary>Bytes already sitting in partial <c>.tmp</c> downloads that are not larger than their file.</summary>
  static long SizeOnDisk(string root, IEnumerable<FileEntry> files)
  {
    long sum = 0;
    foreach (var f in files)
    {
      var tmp = new FileInfo(ValidateRelative(root, f.Path) + ".tmp");
      // A .tmp file larger than the expected size is not counted as progress.
      if (tmp.Exists && tmp.Length <= f.Size) sum += tmp.Length;
    }
    return sum;
  }

  /// <summary>Download speed over the last 4 seconds.</summary>
  sealed class SpeedMeter
  {
    public void RecordBytes(long bytes)
    {
      lock (_lock)
      {
        _samples.Enqueue((_clock.ElapsedMilliseconds, bytes));
        Expire();
      }
    }

    void Expire()
    {
      // Samples older than 4000 ms fall out of the window.
      while (_samples.Count > 0 && _clock.ElapsedMilliseconds - _samples.Peek().At > 4000)
        _samples.Dequeue();
    }

    public double CurrentRate
    {
      get
      {
        lock (_lock)
        {
          Expire();
          if (_samples.Count == 0) return 0;
          // The window is never taken as shorter than 1 s. Without that floor, 2 MB arriving
          // within 200 ms would read as 10 MB/s; with it, it reads as 2 MB/s.
          double ms = Math.Max(1000L, _clock.ElapsedMilliseconds - _samples.Peek().At);
          return Math.Max(0L, _samples.Sum(s => s.Bytes)) / (ms / 1000);
        }
      }
    }

    readonly Queue<(long At, long Bytes)> _samples = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly object _lock = new();
  }

  /// <summary>Holds all workers together to a byte rate; 0 means unlimited.</summary>
  sealed class BandwidthThrottle
  {
    long _bytesPerSecond;
    readonly Stopwatch _clock;
    long _sent;

    public BandwidthThrottle(long bytesPerSecond)
    {
      _bytesPerSecond = bytesPerSecond;
      _clock = Stopwatch.StartNew();
    }

    public async Task ThrottleAsync(int bytes, CancellationToken ct)
    {
      if (_bytesPerSecond <= 0) return;
      // Each call adds its bytes to the shared total, then works out how far that total runs ahead
      // of the allowed rate. At 1 MiB/s, with 3 MiB sent after 2 s, it is 1 s ahead, so the caller
      // waits 1 s. All workers share one counter, so the limit applies to their combined rate.
      var ahead = (double)Interlocked.Add(ref _sent, bytes) / _bytesPerSecond - _clock.Elapsed.TotalSeconds;
      if (ahead > 0)
        await Task.Delay(TimeSpan.FromSeconds(ahead), ct);
    }
  }
}
