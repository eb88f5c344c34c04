/*
 * Starts the game and checks the first start: the main menu comes up, version.bin holds
 * Game.version, the TurboNet nations table is installed, and the menu scene is active.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests : GameTest
{
    public StartTests() : base(false) { }

    [Fact]
    public void FirstStartInstallsTheShippedDataAndPushesTheMainMenu()
    {
        StartGame();

        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        Assert.Equal(Game.version, File.ReadAllText(Path.Combine(Paths.AppTemporaryDataPath, "version.bin")));
        Assert.True(File.Exists(Path.Combine(Paths.AppContentDataPath, "TurboNet", "Nations.csv")));
        Assert.Equal(Scenes.menuScene, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
