/*
 * Shows a random menu taunt from a boss as a notification that removes itself. Show returns early
 * when the boss has no taunts; otherwise it instantiates the prefab under the notification
 * display, fills in picture, name and text, sizes the background and plays the boss taunt sound.
 * The animator's Active flag is cleared five seconds after WaitForRead, or at once on skip, and
 * DestroyMe removes the object.
 */
using UnityEngine;

public class BossTauntNotification : MonoBehaviour
{
    public GameObject rootNode;
    public UITexture pictureTexture;
    public TurboLabel nameLabel;
    public TurboLabel textLabel;
    public Animator animator;
    public UIWidget background;

    public static void Show(Boss boss)
    {
        if (boss.menuTaunts.Count == 0)
            return;

        Boss.MenuTaunt menuTaunt = RandomUtil.Element(boss.menuTaunts);

        BossTauntNotification notification = Instantiate(GameResources.Load<BossTauntNotification>("BossTauntNotification"));
        GameObjectTools.AddChild(MonoSingleton<NotificationDisplay>.instance.transform, notification.transform);
        notification.pictureTexture.mainTexture = menuTaunt.picture;
        notification.nameLabel.text = Language.GetTranslatedText(boss.name);
        notification.textLabel.text = Language.GetTranslatedText(menuTaunt.text);
        // Height follows screen width: a screen 1080 pixels wide gives 1188.
        notification.background.height = (int)(Screen.width * 1.1f);
        GameSoundManager.instance.PlayBossTaunt(boss, 0f);
    }

    void WaitForRead()
    {
        Invoke("Disappear", 5.0f);
    }

    void Disappear()
    {
        animator.SetBool("Active", false);
    }

    void DestroyMe()
    {
        Destroy(gameObject);
    }

    public void OnClickSkip()
    {
        // Cancels every pending Invoke on this component, including a scheduled Disappear, so that
        // call does not run a second time.
        CancelInvoke();
        Disappear();
    }
}
