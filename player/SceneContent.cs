// The host's part: what each of the game's scenes holds, the objects that the game's code looks up
// there (FindObjectOfType) or that nothing else creates. A scene holds nothing else; the game's
// singletons create the rest.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SceneContent
{
    static readonly Dictionary<string, Type[]> roots = new Dictionary<string, Type[]>
    {
        { Scenes.installAssets, new[] { typeof(InstallAssets) } },
        // Startup saves on pause wherever the player is (it comes after InstallAssets' own call of
        // Startup.Initialize, not in the crash screen a failed Initialize leads to);
        // the achievement banner shows unlocks made in the menus and at a race's end.
        { Scenes.menuScene, new[] { typeof(Startup), typeof(AchievementNotification) } },
        { Scenes.gameScene, new[] { typeof(Startup), typeof(GameSystem), typeof(AchievementNotification) } },
        // The editor's replay bikes keep their rigs only beside a GameSystem (BikeNode.Awake, DustTrail.Awake).
        { Scenes.trackEditor, new[] { typeof(Startup), typeof(GameSystem), typeof(TrackEditor) } },
        { Scenes.trackPreview, new[] { typeof(Startup), typeof(TrackPreview) } },
        { Scenes.bailoutScene, new[] { typeof(Bailout) } },
    };
    static bool hooked;

    // Starts the game as the player does: a fresh engine whose first scene is InstallAssets;
    // settings are set before the scene's object wakes up.
    public static void StartGame(Action beforeFirstScene = null)
    {
        if (!hooked)
        {
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => Add(scene.name);
        }
        Prefabs.Describe();
        FrameLoop.Reset(Scenes.installAssets);
        if (beforeFirstScene != null) beforeFirstScene();
        Add(Scenes.installAssets);
    }

    static void Add(string scene)
    {
        Type[] content;
        if (roots.TryGetValue(scene, out content))
            foreach (var root in content) new GameObject(root.Name).AddComponent(root);
    }
}
