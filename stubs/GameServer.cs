// Stand-in for the game's server: not the real one. It answers ServerQuery's UDP info query
// ("SAMP", address, port, opcode 'i') with the query's 11-byte header followed by the password
// flag, players and max players (16-bit little-endian), and the name's length (32-bit) and bytes
// in code page 1251, from the values it was started with. Nothing else of the game is served.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class GameServer : IDisposable
{
    readonly UdpClient _udp;
    readonly byte[] _info;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public GameServer(int port, string name, int players, int maxPlayers, bool password)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var nameBytes = Encoding.GetEncoding(1251).GetBytes(name);
        _info = [(byte)(password ? 1 : 0), .. BitConverter.GetBytes((ushort)players),
                 .. BitConverter.GetBytes((ushort)maxPlayers), .. BitConverter.GetBytes(nameBytes.Length), .. nameBytes];
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                var request = await _udp.ReceiveAsync();
                var b = request.Buffer;
                if (b.Length < 11 || !b.AsSpan(0, 4).SequenceEqual("SAMP"u8) || b[10] != 0x69) continue;
                byte[] answer = [.. b.AsSpan(0, 11), .. _info];
                await _udp.SendAsync(answer, request.RemoteEndPoint);
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
    }

    public void Dispose() => _udp.Dispose();
}
