// The host's part: the one description of the game's prefab content, only what the game's code reads
// beyond blank content (array slots, references into the same prefab, children by name, sizes, the
// class a prefab of another name carries, animation events it waits for). The engine stand-in applies
// it (UnityEngine.PrefabContent) as each component is created. The game's own code stays as it is.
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

        // ---- menus, shops and popups

        // ---- start, saving, achievement banner, notifications

        // The banner's animator sits on the banner; its "Switch" animation brings in the next queued title.
        PrefabContent.Describe<AchievementNotification>(n =>
        {
            n.achievementAnimator = n.gameObject.AddComponent<Animator>();
            PrefabContent.AnimationEvent(n.achievementAnimator, "Switch", "SwitchAchievementText");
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
