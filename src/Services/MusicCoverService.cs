/*
 * Serves cover art to local clients over a loopback HTTP listener and returns each image as a
 * base64 PNG data URL in a plain-text body. A request path must start with a random per-instance
 * token, and the rest of the path becomes the cover key. ServeAsync sends each key through a
 * shared in-flight map, so concurrent requests for one key await a single ResolveCoreAsync. That
 * method tries the disk cache, then downloads the image, shrinks it with ToPng and stores the
 * result. Failures are remembered for 45 seconds, and after each store the cache directory is
 * trimmed to its newest 256 files.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalvaDor.Services;

/// <summary>Loopback PNG proxy: resolves Music.lol cover art natively so in-game CEF never needs remote CORS.</summary>
public sealed class MusicCoverService : IAsyncDisposable
{
    public const string HudLogoUrl = "assets/ralnetec-logo.png";
    /// <summary>
    /// Port 0 lets the OS pick a free port, and the constructor reads the chosen port back after
    /// Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// The disk gate lets two downloads and decodes run at once, and the network gate caps open
    /// connections at 16.
    /// </summary>
    private readonly SemaphoreSlim _diskGate = new(2), _networkGate = new(16);
    /// <summary>
    /// Lazy makes the fetch start only once per key, even when racing GetOrAdd calls build two
    /// wrappers.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _inFlight = new();
    /// <summary>
    /// Maps a key to the UTC time until which that key returns null without touching disk or
    /// network.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _negative = new();
    private readonly HttpClient _http;
    private readonly string _root;
    private readonly Action<string>? _diagnostic;
    private readonly string _guardToken;
    private readonly Task _loop;
    private readonly string _endpoint;
    public string Endpoint => _endpoint;
    public MusicCoverService(string cache, HttpMessageHandler? handler = null, Action<string>? diagnostic = null)
    {
        _root = Path.GetFullPath(cache);
        Directory.CreateDirectory(_root);
        _diagnostic = diagnostic;
        // With the default handler redirects are off, so a 3xx reply is not a success status and
        // gets recorded as a failure.
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(12) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalvaDor/2 (+https://ralnetec.gg)");
        // 32 random bytes give a 64-character hex segment, so only callers that hold Endpoint can
        // form a path that matches.
        _guardToken = "/ralnetec-cover-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant() + "/";
        _listener.Start();
        _endpoint = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{_guardToken}";
        // The accept task is kept so that DisposeAsync can await it.
        _loop = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_cancellation.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_cancellation.Token);
                // Wait(0) does not block: when 16 connections are already being served, the new
                // one is closed at once. ServeAsync releases the slot when it finishes.
                if (!_networkGate.Wait(0)) { client.Dispose(); continue; }
                _ = ServeAsync(client);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            client.ReceiveTimeout = client.SendTimeout = 20_000;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
            // The whole exchange has a 20-second deadline, and it also ends on dispose through the
            // linked token.
            timeout.CancelAfter(20_000);
            using var stream = client.GetStream();
            try
            {
                var buffer = new byte[8192];
                // The request line is parsed from whatever this one read returns, up to 8192
                // bytes.
                var n = await stream.ReadAsync(buffer, timeout.Token);
                var request = Encoding.ASCII.GetString(buffer, 0, n);
                // For "GET /ralnetec-cover-abc.../key HTTP/1.1" this yields ["GET",
                // "/ralnetec-cover-abc.../key", "HTTP/1.1"].
                var line = request.Split(["\r\n"], StringSplitOptions.None)[0].Split(' ');
                if (line.Length < 2 || line[0] != "GET" || !line[1].StartsWith(_guardToken, StringComparison.Ordinal)) await WriteAsync(stream, 404, "Not found", timeout.Token);
                else
                {
                    // Everything after the token, including any query string, becomes the key.
                    var key = line[1][_guardToken.Length..];
                    if (key.Any(c => char.IsControl(c) || c == '/' || c == '\\')) await WriteAsync(stream, 404, "Not found", timeout.Token);
                    else
                    {
                        // Concurrent requests for the same key share one task, and a null result
                        // means no cover.
                        var image = await _inFlight.GetOrAdd(key, CreateEntry).Value;
                        if (image is null) await WriteAsync(stream, 404, "No cover", timeout.Token);
                        else await WriteAsync(stream, 200, image, timeout.Token);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors reach only the optional callback, and the connection then closes without
                // a response.
                _diagnostic?.Invoke("Music.lol artwork request failed: " + e.Message);
            }
        }
        // Runs after the client is disposed and releases the slot taken in AcceptAsync.
        _networkGate.Release();
    }

    private Lazy<Task<string?>> CreateEntry(string key) => new(() => FetchAsync(key));

    private async Task<string?> FetchAsync(string key)
    {
        // The entry is removed on completion, so the map only merges concurrent work, and later
        // requests go through the disk and negative caches again.
        try { return await ResolveCoreAsync(key); }
        finally { _inFlight.TryRemove(key, out _); }
    }

    private async Task<string?> ResolveCoreAsync(string key)
    {
        // Expired entries stay in the map until a later failure overwrites them or CacheFailure
        // clears it.
        if (_negative.TryGetValue(key, out var expiry) && expiry > DateTime.UtcNow) return null;
        // 64 hex characters plus ".png" give the 68-character names that Prune matches.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        var path = Path.Combine(_root, hash + ".png");
        try
        {
            // A cached file is used only if its size is 25 bytes to just under 512 KiB and its
            // first eight bytes match the fixed signature. Otherwise the image is downloaded again
            // and the file is overwritten.
            if (File.Exists(path) && new FileInfo(path).Length is > 24 and < 524288) { var cachedBytes = await File.ReadAllBytesAsync(path, _cancellation.Token); if (cachedBytes.AsSpan(0, 8).SequenceEqual(new byte[] {137,80,78,71,13,10,26,10})) return "data:image/png;base64," + Convert.ToBase64String(cachedBytes); }
            // The gate covers the download and decode but not the file write.
            await _diskGate.WaitAsync(_cancellation.Token);
            byte[] png;
            try
            {
                using var response = await _http.GetAsync("https://music.lol/api/asset/cover/" + Uri.EscapeDataString(key) + "?size=lg", HttpCompletionOption.ResponseHeadersRead, _cancellation.Token);
                // A missing Content-Length compares false here, so the loop below enforces the
                // size limit instead.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 4194304 || response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true) return CacheFailure(key);
                using var input = await response.Content.ReadAsStreamAsync(_cancellation.Token);
                using var source = new MemoryStream();
                var buffer = new byte[32768];
                int read;
                while ((read = await input.ReadAsync(buffer, _cancellation.Token)) > 0)
                {
                    // The 4 MiB cap is checked against the running total while the body streams
                    // in.
                    if (source.Length + read > 4194304) return CacheFailure(key);
                    source.Write(buffer, 0, read);
                }
                source.Position = 0;
                // Decode errors from ToPng fall into the outer catch filter and count as a
                // failure.
                png = ToPng(source);
            }
            finally { _diskGate.Release(); }
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N") + Localization.StringTable.GetString41();
            try
            {
                await File.WriteAllBytesAsync(temp, png, _cancellation.Token);
                // Writing to a unique temp name and then moving it means the cache name only ever
                // receives a complete file.
                File.Move(temp, path, true);
            }
            finally
            {
                // If the write or move failed, the leftover temp file is removed.
                if (File.Exists(temp)) File.Delete(temp);
            }
            Prune();
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException or FileFormatException or InvalidDataException) { return CacheFailure(key); }
    }

    public static byte[] ToPng(Stream input)
    {
        var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
        // The long cast keeps the width times height product from overflowing before the
        // 16-million-pixel check.
        if ((long)frame.PixelWidth * frame.PixelHeight > 16_000_000) throw new InvalidDataException();
        // The longest side is scaled to 96 at most: 640x480 gives 96/640 = 0.15, so 96x72. A 50x40
        // image gives min(1, 1.92) = 1 and is left unchanged.
        var scale = Math.Min(1, 96d / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource bitmap = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        // This matches the upper size limit the cache read accepts.
        if (output.Length > 524288) throw new InvalidDataException();
        return output.ToArray();
    }

    private string? CacheFailure(string key)
    {
        _negative[key] = DateTime.UtcNow.AddSeconds(45);
        // Clearing the whole map keeps memory bounded, but it forgets every recorded failure at
        // once.
        if (_negative.Count > 1024) _negative.Clear();
        return null;
    }

    private void Prune()
    {
        // Only names written by ResolveCoreAsync match, reparse points are skipped, the newest 256
        // files by write time are kept, and failed deletes are ignored.
        foreach (var file in new DirectoryInfo(_root).EnumerateFiles("*.png").Where(f => f.Name.Length == 68 && f.Name[..64].All(char.IsAsciiHexDigit) && !f.Attributes.HasFlag(FileAttributes.ReparsePoint)).OrderByDescending(f => f.LastWriteTimeUtc).Skip(256))
            try { file.Delete(); } catch (IOException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cancellation.Cancel();
        // Stopping the listener ends the pending accept, so the loop exits through its catch.
        _listener.Stop();
        try { await _loop; } catch (OperationCanceledException) { }
        _http.Dispose();
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string text, CancellationToken token)
    {
        var body = Encoding.ASCII.GetBytes(text);
        // The status line has an empty reason phrase. The base64 data URL is pure ASCII, so the
        // ASCII encoding loses nothing. "Connection: close" matches disposing the client after one
        // response.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} \r\nContent-Type: text/plain\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nCross-Origin-Resource-Policy: cross-origin\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, token);
        if (body.Length != 0) await stream.WriteAsync(body, token);
    }
}
