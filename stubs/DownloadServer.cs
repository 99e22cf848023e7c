// Stand-in for the game's download server: not the real one. It serves the files of one folder
// (stubs/cdn/, the stand-in game release that src/game-manifest.json lists) over plain HTTP/1.1
// on loopback, one request a connection, and answers "Range: bytes=N-" with 206 and the rest of
// the file, so that downloads resume.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class DownloadServer : IDisposable
{
    readonly TcpListener _listener;
    readonly string _root;

    public string BaseUrl { get; }

    /// <param name="port">0 picks a free one.</param>
    public DownloadServer(string folder, int port)
    {
        _root = Path.GetFullPath(folder);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        _ = AcceptAsync();
    }

    async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var target = ((await reader.ReadLineAsync()) ?? "").Split(' ').ElementAtOrDefault(1) ?? "";
            long from = 0;
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
                if (line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase) && line.EndsWith('-'))
                    long.TryParse(line[13..^1], out from);

            var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(target.TrimStart('/'))));
            var found = path.StartsWith(_root + Path.DirectorySeparatorChar) && File.Exists(path);
            byte[] body = found ? await File.ReadAllBytesAsync(path) : [];
            string status = found ? "200 OK" : "404 Not Found", range = "";
            if (found && from > 0 && from < body.Length)
                (status, range) = ("206 Partial Content", $"Content-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\n");
            else from = 0;

            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\n{range}Content-Length: {body.Length - from}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body.AsMemory((int)from));
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
