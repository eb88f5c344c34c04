// The host's part: the one description of the game's prefab content, only what the game's code reads
// beyond blank content (array slots, references into the same prefab, children by name, sizes, the
// class a prefab of another name carries, animation events it waits for). The engine stand-in applies
// it (UnityEngine.PrefabContent) as each component is created. The game's own code stays as it is.
using System;
using System.Reflection;
using UnityEngine;

public static class Prefabs
{
    static bool described;

    public static void Describe()
    {
        if (described) return;
        described = true;

        // ---- the race (game scene)
        Func<Component, string, Transform> child = (owner, name) =>
        {
            var t = new GameObject(name).transform;
            t.parent = owner.transform;
            return t;
        };
        PrefabContent.Carries("TrackEditorFileSelectPopup", typeof(TrackEditorFileSelect));
        // A menu or popup slides in and out by its own animation (the editor reads an alert's).
        PrefabContent.Describe<Menu>(m => m.gameObject.AddComponent<MenuAnimation>());
        // An environment's background: its textures' loader, and the layer that limits the camera is one of its layers.
        PrefabContent.Describe<TrackEnvironment>(e =>
        {
            e.gameObject.AddComponent<MeshTextureLoader>();
            e.layers.Add(e.limitingLayer);
        });
        // The particles before the finish line: two particle systems per bang.
        PrefabContent.Describe<ParticlesCloseToEnd>(p => typeof(ParticlesCloseToEnd).GetField("bangs", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(p, new[] { child(p, "bang").gameObject.AddComponent<ParticleSystem>(), child(p, "bang").gameObject.AddComponent<ParticleSystem>() }));
        // A ghost makes its sound controller as it wakes up; the prefab holds none.
        PrefabContent.Describe<ReplayBike>(b =>
        {
            UnityEngine.Object.DestroyImmediate(b.soundController.gameObject);
            b.soundController = null;
        });
        // The end screen's share and replay panel holds a button.
        PrefabContent.Describe<EndScreenMenu>(m => ((GameObject)typeof(EndScreenMenu).GetField("shareReplay", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(m)).AddComponent<MenuButton>());
        // The end screen's result badges are buttons.
        PrefabContent.Describe<ParticipantBadge>(b => b.gameObject.AddComponent<MenuButton>());
        // The bike's animated parts that its ragdoll follows.
        PrefabContent.Describe<RagdollBike>(r =>
        {
            r.frontWheel = child(r, "frontWheel");
            r.rearWheel = child(r, "rearWheel");
        });

        // ---- menus, shops and popups
    }
}
