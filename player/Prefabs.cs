// The host's part: the one description of the game's prefab content, only what the game's code reads
// beyond blank content (array slots, references into the same prefab, children by name, sizes, the
// class a prefab of another name carries, animation events it waits for). The engine stand-in applies
// it (UnityEngine.PrefabContent) as each component is created. The game's own code stays as it is.
using UnityEngine;

public static class Prefabs
{
    static bool described;

    public static void Describe()
    {
        if (described) return;
        described = true;

        // ---- the race (game scene)

        // ---- menus, shops and popups

        // ---- start, saving, achievement banner, notifications

        // The banner's animator sits on the banner; its "Switch" animation brings in the next queued title.
        PrefabContent.Describe<AchievementNotification>(n =>
        {
            n.achievementAnimator = n.gameObject.AddComponent<Animator>();
            PrefabContent.AnimationEvent(n.achievementAnimator, "Switch", "SwitchAchievementText");
        });
    }
}
