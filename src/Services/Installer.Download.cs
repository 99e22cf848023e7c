using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RalvaDor.Services;

public sealed partial class Installer
{
  const int Attempts = 3;

  /// <summary>Fetches one file into <c>.tmp</c> beside it, resuming what is already there, checks
  /// size and SHA-256, then moves it into place. Retried a few times; the last failure is thrown.</summary>
  async Task DownloadOneAsync(string root, Manifest m, FileEntry f, Action<long> report,
                              BandwidthThrottle throttle, CancellationToken ct)
  {
    var dest = ValidateRelative(root, f.Path);
    var tmp  = dest + ".tmp";
    var url  = f.Url ?? m.BaseUrl.TrimEnd('/') + "/" +
               string.Join("/", f.Path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    for (int attempt = 1; ; attempt++)
    {
      try
      {
        _trace?.Invoke(new Trace("download", f.Path, attempt, null));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        // A .tmp larger than the file was never counted as progress (SizeOnDisk), so it goes quietly.
        if (have > f.Size) { File.Delete(tmp); have = 0; }

        if (have < f.Size || f.Size == 0)
        {
          using var req = new HttpRequestMessage(HttpMethod.Get, url);
          if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
          using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
          resp.EnsureSuccessStatusCode();
          // A server that ignores the range sends the whole file: start over, taking back what was counted.
          var append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
          if (!append && have > 0) { report(-have); have = 0; }

          await using var input  = await resp.Content.ReadAsStreamAsync(ct);
          await using var output = new FileStream(tmp, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
          var buf = new byte[81920];
          int n;
          while ((n = await input.ReadAsync(buf, ct)) > 0)
          {
            await throttle.ThrottleAsync(n, ct);
            await output.WriteAsync(buf.AsMemory(0, n), ct);
            report(n);
          }
        }

        var got = new FileInfo(tmp).Length;
        if (got != f.Size || !await HashCache.MatchesAsync(tmp, f.Sha256, true, ct))
        {
          File.Delete(tmp);
          report(-got);
          throw new InvalidDataException("hash_mismatch:" + f.Path);
        }
        File.Move(tmp, dest, overwrite: true);
        _trace?.Invoke(new Trace("installed", f.Path, attempt, null));
        return;
      }
      catch (Exception e) when (attempt < Attempts && !ct.IsCancellationRequested)
      {
        _trace?.Invoke(new Trace("retry", f.Path, attempt, e));
        await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
      }
      catch (Exception e)
      {
        _trace?.Invoke(new Trace("failed", f.Path, attempt, e));
        throw;
      }
    }
  }
}
