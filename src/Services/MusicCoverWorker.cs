using System.IO;

namespace RalvaDor.Services;

/// <summary>
/// The cover-art worker process: runs a <see cref="MusicCoverService"/>, prints its Endpoint as
/// one line on standard output and serves until the starter closes standard input.
/// </summary>
public static class MusicCoverWorker
{
    public static Task<int> RunAsync(string[] args) =>
        // Off the UI thread, so the service's loop never waits on the dispatcher.
        Task.Run(async () =>
        {
            await using var service = new MusicCoverService(
                Path.Combine(Settings.DataDir, "covers"), diagnostic: Console.Error.WriteLine);
            Console.Out.WriteLine(service.Endpoint);
            Console.Out.Flush();
            await Console.In.ReadToEndAsync();
            return 0;
        });
}
