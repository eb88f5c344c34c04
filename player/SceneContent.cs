// The host's part: what each of the game's scenes holds, the one object that the game's code looks up
// there (FindObjectOfType). A scene holds nothing else; the game's singletons create the rest.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SceneContent
{
    static readonly Dictionary<string, Type> roots = new Dictionary<string, Type>
    {
        { Scenes.installAssets, typeof(InstallAssets) },
        { Scenes.gameScene, typeof(GameSystem) },
        { Scenes.trackEditor, typeof(TrackEditor) },
        { Scenes.trackPreview, typeof(TrackPreview) },
        { Scenes.bailoutScene, typeof(Bailout) },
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
        Type root;
        if (roots.TryGetValue(scene, out root)) new GameObject(root.Name).AddComponent(root);
    }
}
