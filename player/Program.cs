// The host's part: plays the game's first scene the way the Unity player would, on the engine stand-in.
// Usage: dotnet run --project player [-- FRAMES] [--server URL | --local-server [--jam-round SECONDS]]   (or TURBONET_URL=URL)
// --local-server starts the game's server stand-in (stubs/Server) in this process and uses it (its
// state kept in local-server.json in the game's data folder, so accounts outlive a restart), and
// points the Facebook Graph host at the Facebook stand-in's answerer on this machine.
// Without FRAMES it runs until the main menu is pushed (at most 20000 frames).
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static int Main(string[] args)
    {
        int frames = 20000;
        bool untilMenu = true;
        string server = Environment.GetEnvironmentVariable("TURBONET_URL");
        LocalServer.GameServer localServer = null;
        TimeSpan? jamRound = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--server" && i + 1 < args.Length) server = args[++i];
            else if (args[i] == "--local-server") localServer = localServer ?? new LocalServer.GameServer(0, Path.Combine(Path.GetDirectoryName(Application.persistentDataPath), "local-server.json")) { Log = Console.Error };
            else if (args[i] == "--jam-round" && i + 1 < args.Length) jamRound = TimeSpan.FromSeconds(double.Parse(args[++i]));
            else if (int.TryParse(args[i], out int n)) { frames = n; untilMenu = false; }
        }

        bool bailed = false;
        SceneManager.sceneLoaded += (scene, mode) => bailed |= scene.name == Scenes.bailoutScene;

        if (localServer != null)
        {
            if (jamRound.HasValue) localServer.JamRoundLength = jamRound.Value;
            localServer.Start();
            server = localServer.Url;
            // The Facebook Graph host is served on this machine by the Facebook stand-in.
            LocalHosts.Map("graph.facebook.com", Prime31.FacebookGraph.Start(() => TurboNet.instance.facebookAppId));
        }
        SceneContent.StartGame(() =>
        {
            if (!string.IsNullOrEmpty(server)) DebugSettings.instance.turbonetUrl = server;
        });

        Func<bool> menuUp = () => MenuSystem.hasInstance && MenuSystem.instance.Peek() is MainMenu;
        bool reached = FrameLoop.RunUntil(() => bailed || (untilMenu && menuUp()), frames);
        Console.WriteLine("frames: " + FrameLoop.frame + ", scene: " + SceneManager.GetActiveScene().name
            + ", main menu: " + (menuUp() ? "up" : "not up") + (bailed ? ", bailout" : ""));
        FrameLoop.Quit();
        if (localServer != null) localServer.Stop();
        if (bailed) return 2;
        return untilMenu && !reached ? 1 : 0;
    }
}
