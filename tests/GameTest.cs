using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using UnityEngine;

// The engine stand-in is one per process: tests run one at a time, each on a fresh frame loop and data folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly string dataRoot = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));

    // Each test starts as after the game's first start, with its shipped data installed (the career's
    // tracks are described once per process and look for their files there), unless it says otherwise.
    protected GameTest() : this(true) { }

    protected GameTest(bool installed)
    {
        Environment.SetEnvironmentVariable("UNITY_DATA_ROOT", dataRoot);
        Prefabs.Describe();
        FrameLoop.Reset();
        if (installed) InstallShippedData();
    }

    // Plays the first scene as the player program does.
    protected void StartGame()
    {
        SceneContent.StartGame();
    }

    // The game's data as after the first start: the package's "assets/" entries unpacked beside
    // streamingAssetsPath, as InstallAssets does.
    static void InstallShippedData()
    {
        var target = Path.GetDirectoryName(Application.streamingAssetsPath.TrimEnd('/'));
        using (var package = ZipFile.OpenRead(Application.dataPath))
            foreach (var entry in package.Entries)
            {
                if (!entry.FullName.StartsWith("assets/") || entry.FullName.EndsWith("/")) continue;
                var file = Path.Combine(target, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                entry.ExtractToFile(file, true);
            }
    }

    // The next start as a new process: what the game keeps per process is made again from the data folder.
    protected static void AsANewProcess()
    {
        typeof(PublicProfile).GetField("myself", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        Wallet.walletPath = null;
        typeof(Startup).GetProperty("initialized").SetValue(null, false);
        typeof(TimeUtil).GetField("isSyncedThisSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        foreach (var kept in new[] { "cache", "cacheKeys" }) // the pictures, by user id
        {
            var pictures = typeof(AvatarManager).GetField(kept, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            pictures.GetType().GetMethod("Clear").Invoke(pictures, null);
        }
    }

    protected static bool IsMainMenuUp
    {
        get { return MenuSystem.hasInstance && MenuSystem.instance.Peek() is MainMenu; }
    }

    public virtual void Dispose()
    {
        FrameLoop.Reset();
        if (Directory.Exists(dataRoot)) Directory.Delete(dataRoot, true);
    }
}

// A test against the server stand-in in this process (loopback), as the player's --local-server
// (its state in a file of the data folder: stopped and started again, it still knows its accounts).
public abstract class OnlineTest : GameTest
{
    protected readonly LocalServer.GameServer server;
    protected readonly string serverStateFile; // what the server keeps, saved as it goes
    readonly string shippedUrl = Drasania.Net.TNRequestHandler.turbonetUrl;

    protected OnlineTest()
    {
        serverStateFile = Path.Combine(dataRoot, "server.json");
        server = new LocalServer.GameServer(0, serverStateFile);
        server.Start();
    }

    public override void Dispose()
    {
        server.Stop();
        LocalHosts.Map("graph.facebook.com", null);
        Drasania.Net.TNRequestHandler.turbonetUrl = shippedUrl;
        base.Dispose();
    }

    // Signs in the local Google Play player (or the Google Play player of that id and name) with the
    // login the game's silent re-login uses.
    protected static Drasania.Net.User SignIn(string id = null, string name = null)
    {
        GameService.Binding.AuthenticateLocalPlayerSilently();
        Xunit.Assert.True(Until(() => GameService.Binding.isPlayerAuthenticated));
        var turboNet = TurboNet.instance;
        var credentials = new Drasania.Net.GooglePlayCredentials(id ?? GameService.Binding.playerIdentifier, name ?? GameService.Binding.playerAlias);
        Drasania.Net.User user = null;
        var login = new Drasania.Net.IdProviderLogin<Drasania.Net.GooglePlayCredentials>("login/googleplay", turboNet.game, turboNet.gameVersion,
            turboNet.platform, credentials, signedIn => user = signedIn, (status, message) => { });
        Xunit.Assert.True(Until(() => { login.Poll(); return user != null; }));
        turboNet.ConnectUser(user);
        return user;
    }

    // Runs frames until the condition holds (the replies come in on the server's own threads).
    protected static bool Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            FrameLoop.Step();
            Thread.Sleep(1);
        }
        return true;
    }
}
