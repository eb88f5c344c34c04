// The host's part: the one description of the game's prefab content, only what the game's code reads
// beyond blank content (array slots, references into the same prefab, children by name, sizes, the
// class a prefab of another name carries, animation events it waits for). The engine stand-in applies
// it (UnityEngine.PrefabContent) as each component is created. The game's own code stays as it is.
using System;
using System.Linq;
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
        // The editor's track list (opened before its test rides) is a popup of another name.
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
        // A bike makes its rider and bike rig as it wakes up, a ghost its sound controller; the prefabs hold none.
        PrefabContent.Describe<Bike>(b =>
        {
            if (b.bikeNode != null) UnityEngine.Object.DestroyImmediate(b.bikeNode.gameObject);
            b.bikeNode = null;
        });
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
        // The track is ground: on the track's layer, its mesh a collider.
        PrefabContent.Describe<TrackMesh>(t =>
        {
            t.gameObject.layer = LayerMask.NameToLayer("Track");
            t.gameObject.AddComponent<MeshCollider>();
        });
        // The rider's bones carry the ragdoll's bodies (the rider's origin is where the bike meets the ground),
        // each with a sphere that reports its contacts to the rider; the rider's crash detector is a trigger
        // sphere at the head, moved with the rider.
        PrefabContent.Describe<BikeNode>(n =>
        {
            var r = n.ragdollRider;
            r.transform.parent = n.riderObject.transform;
            var bones = new[]
            {
                (r.head, 0.3f, 7.2f), (r.upperBack, 0.2f, 5.8f), (r.lowerBack, 0f, 4.8f), (r.hip, 0f, 3.9f),
                (r.leftShoulder, 0.4f, 6.5f), (r.rightShoulder, 0.4f, 6.5f), (r.leftElbow, 1.2f, 5.6f), (r.rightElbow, 1.2f, 5.6f),
                (r.leftWrist, 2f, 5.2f), (r.rightWrist, 2f, 5.2f), (r.leftHip, 0.3f, 3.6f), (r.rightHip, 0.3f, 3.6f),
                (r.leftKnee, 1f, 2.4f), (r.rightKnee, 1f, 2.4f), (r.leftFoot, 0.6f, 1.2f), (r.rightFoot, 0.6f, 1.2f),
            };
            foreach (var (body, x, y) in bones)
            {
                body.transform.localPosition = new Vector3(x, y, 0);
                body.gameObject.AddComponent<SphereCollider>();
                body.gameObject.AddComponent<RagdollRiderCollisionDetector>();
            }
            r.bodies = bones.Select(b => b.Item1).ToArray();
            r.joints = bones.Select(b => b.Item1.transform).ToArray();
            var detector = n.riderCrashDetection.transform;
            detector.parent = n.riderObject.transform;
            detector.localPosition = new Vector3(0.3f, 7.2f, 0);
            detector.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            detector.gameObject.AddComponent<SphereCollider>().isTrigger = true;
        });
        // The bike's animated parts that its ragdoll follows.
        PrefabContent.Describe<RagdollBike>(r =>
        {
            r.frontWheel = child(r, "frontWheel");
            r.rearWheel = child(r, "rearWheel");
        });

        // ---- menus, shops and popups

        // ---- start, saving, achievement banner, notifications

        // The banner's animator sits on the banner; its "Switch" animation brings in the next queued title.
        PrefabContent.Describe<AchievementNotification>(n =>
        {
            n.achievementAnimator = n.gameObject.AddComponent<Animator>();
            PrefabContent.AnimationEvent(n.achievementAnimator, "Switch", "SwitchAchievementText");
        });

        // ---- other race modes
        // The time attack and premium tracks list (menus, described here for the premium week's race):
        // a vertical scroll of cells of its row height, each cell a list entry.
        PrefabContent.Describe<TimeAttackMenu>(m =>
        {
            var scroll = (InfiniteScroll)typeof(TimeAttackMenu).GetField("infiniteScroll", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
            typeof(InfiniteScroll).GetField("arrangement", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scroll, UIGrid.Arrangement.Vertical);
            typeof(InfiniteScroll).GetField("cellSize", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scroll, new Vector2(1000, 200));
            ((GameObject)typeof(InfiniteScroll).GetField("itemTemplate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scroll)).AddComponent<TimeAttack.ScrollItem>();
        });

        // ---- jam (online)
        // The division card's bars label the divisions they show: three on the three-bar view,
        // two on the two-bar view.
        PrefabContent.Describe<JamCardDivision>(c =>
        {
            JamLabels(c, "bar3Numbers", 3);
            JamLabels(c, "bar2Numbers", 2);
        });
    }

    // ---- jam (online): a serialized label array of that many labels, children of the component.
    static void JamLabels(Component c, string field, int count)
    {
        var labels = new TurboLabel[count];
        for (int i = 0; i < count; i++)
        {
            labels[i] = new GameObject(field + i).AddComponent<TurboLabel>();
            labels[i].transform.SetParent(c.transform, false);
        }
        c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, labels);
    }
}
