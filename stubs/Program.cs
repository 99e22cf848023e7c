// Starts one stand-in of stubs/ until Enter is pressed:
//   game [port] [name] [players] [maxPlayers] [password]   the game's server (UDP, 7777)
//   cdn [port] [folder]                                     the game's download server (HTTP, 8080, stubs/cdn)
using Stubs;

int Arg(int i, int fallback) => int.TryParse(args.ElementAtOrDefault(i), out var v) ? v : fallback;

using IDisposable? server = args.FirstOrDefault() switch
{
    "game" => new GameServer(Arg(1, 7777), args.ElementAtOrDefault(2) ?? "Local test server",
                             Arg(3, 0), Arg(4, 100), args.ElementAtOrDefault(5) == "password"),
    "cdn" => new DownloadServer(args.ElementAtOrDefault(2) ?? Path.Combine("stubs", "cdn"), Arg(1, 8080)),
    _ => null,
};
if (server is null)
{
    Console.Error.WriteLine("usage: game [port] [name] [players] [maxPlayers] [password] | cdn [port] [folder]");
    return 1;
}
Console.WriteLine("Serving; press Enter to stop.");
Console.ReadLine();
return 0;
