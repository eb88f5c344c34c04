using System;
using System.IO;
using UnityEngine;

// The engine stand-in is one per process: tests run one at a time, each on a fresh frame loop and data folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly string dataRoot = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("UNITY_DATA_ROOT", dataRoot);
        FrameLoop.Reset();
    }

    // Plays the first scene as the player program does.
    protected void StartGame()
    {
        SceneContent.StartGame();
    }

    protected static bool IsMainMenuUp
    {
        get { return MenuSystem.hasInstance && MenuSystem.instance.Peek() is MainMenu; }
    }

    public void Dispose()
    {
        FrameLoop.Reset();
        if (Directory.Exists(dataRoot)) Directory.Delete(dataRoot, true);
    }
}
