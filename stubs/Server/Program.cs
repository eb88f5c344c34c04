// Stand-in for the game's online server (the TurboNet servlets): command line start of the loopback stand-in; not the real service.
// Usage: dotnet run --project stubs/Server -- [--port N] [--data FILE] [--jam-round SECONDS]   (prints the URL, serves until Ctrl+C)
using System;
using System.Threading;

namespace LocalServer
{
    static class ServerProgram
    {
        static int Main(string[] args)
        {
            int port = 0;
            string data = null;
            TimeSpan? jamRound = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--jam-round" && i + 1 < args.Length) jamRound = TimeSpan.FromSeconds(double.Parse(args[++i]));
            }
            using (var server = new GameServer(port, data) { Log = Console.Error })
            {
                if (jamRound.HasValue) server.JamRoundLength = jamRound.Value;
                server.Start();
                Console.WriteLine(server.Url);
                Console.Out.Flush();
                var stop = new ManualResetEventSlim(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
