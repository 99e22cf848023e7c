/*
 * Asks a game server for its status with one 11-byte UDP request and parses the reply into a
 * ServerInfo. QueryAsync tries OnceAsync up to three times. A 1.5-second timeout or a socket error
 * counts as a failed attempt, while cancellation by the caller propagates. If every attempt fails,
 * it returns an offline ServerInfo with empty fields.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalvaDor.Services;

public sealed record ServerInfo(
    bool Online,
    string Hostname,
    int Players,
    int MaxPlayers,
    int PingMs,
    bool Passworded);

/// <summary>
/// Минимальный UDP-опрос информации о сервере: пароль, игроки,
/// лимит игроков, имя (cp1251) и пинг. До трёх попыток.
/// </summary>
public static class ServerQuery
{
    /// <summary>
    /// Registers code-page encodings so that GetEncoding(1251) is available for the server name.
    /// </summary>
    static ServerQuery() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    public static async Task<ServerInfo> QueryAsync(string host, int port, CancellationToken ct)
    {
        for (int i = 0; i < 3; i++)
        {
            try { return await OnceAsync(host, port, ct); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (SocketException) { }
        }
        return new ServerInfo(false, "", 0, 0, 0, false);
    }

    private static async Task<ServerInfo> OnceAsync(
        string host, int port, CancellationToken ct)
    {
        // Host must be a literal IP address, since no name lookup is done, and the socket is IPv4
        // only.
        IPAddress ip = IPAddress.Parse(host);
        using UdpClient udp = new(AddressFamily.InterNetwork);
        byte[] req = new byte[11];
        Encoding.ASCII.GetBytes("SAMP").CopyTo(req, 0);
        ip.GetAddressBytes().CopyTo(req, 4);   // UDP-query штамп адреса
        // The port is written little-endian, e.g. 7777 (0x1E61) becomes 0x61 then 0x1E.
        req[8] = (byte)port;
        req[9] = (byte)(port >> 8);
        req[10] = 0x69;

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends this attempt after 1500 ms while still honouring the caller's
        // token.
        cts.CancelAfter(1500);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await udp.SendAsync(req, new IPEndPoint(ip, port), cts.Token);
        UdpReceiveResult resp = await udp.ReceiveAsync(cts.Token);
        int pingMs = (int)sw.ElapsedMilliseconds;

        byte[] b = resp.Buffer;
        // Twenty bytes covers the 11-byte header, the flag, two 16-bit counts and the 4-byte name
        // length (11+1+2+2+4), so the fixed reads below stay in bounds.
        if (b.Length < 20) throw new SocketException();
        int o = 11;                                     // пропустить 11-байтный заголовок ответа
        bool pw = b[o] != 0;
        int players = BitConverter.ToUInt16(b, o + 1);
        int max = BitConverter.ToUInt16(b, o + 3);
        o += 5;
        int nameLen = BitConverter.ToInt32(b, o);
        o += 4;
        // The name is decoded only when its declared length fits in the buffer; otherwise it is
        // empty.
        string name = nameLen > 0 && o + nameLen <= b.Length
            ? Encoding.GetEncoding(1251).GetString(b, o, nameLen)
            : "";
        return new ServerInfo(true, name, players, max, pingMs, pw);
    }
}
