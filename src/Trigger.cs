/*
 * Creates and places the scene object for a track trigger item. Create instantiates the item's
 * prefab, links item and Trigger both ways, and positions it through UpdateTrigger, which
 * subclasses may override.
 */
using UnityEngine;

public class Trigger : MonoBehaviour
{
    public TrackItems.TriggerItem item;

    protected static GameObject InstantiateTrigger(TrackItems.TriggerItem item)
    {
        var prefab = (GameObject)GameResources.LoadPrefab(item.prefab);

        // A missing prefab is logged and yields null.
        if (prefab == null) {
            Debug.LogError("Missing prefab for track item: " + item.GetType().Name);
            return null;
        }

        return Instantiate(prefab);
    }

    public static Trigger Create(TrackItems.TriggerItem item, Level level)
    {
        var trigObj = InstantiateTrigger(item);
        var trigger = trigObj.GetComponent<Trigger>();
        trigger.item = item;
        item.trigger = trigger;
        trigger.UpdateTrigger(level);
        return trigger;
    }

    public virtual void UpdateTrigger(Level level)
    {
        // item.index is shifted by track.startExtent before looking up the track's middle point.
        transform.position = level.track.GetMiddlePointAt(item.index + level.track.startExtent);
    }
}
