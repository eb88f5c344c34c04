using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Full-screen introduction of a jam event, shown once per event before the jam menu (JamCard)
/// or before the jam track menu after a race (EndScreenTools). The event supplies the art (its
/// "jam_logo" sprite and "jam_background" texture) and the texts "jam_intro_title",
/// "jam_intro_text" and "jam_url". Continuing (or going back) runs onContinue.
/// </summary>
public class JamEventIntro : Menu
{
    public const string introTitleKey = "jam_intro_title";
    public const string introTextKey = "jam_intro_text";
    public const string urlKey = "jam_url";

    /// <summary>
    /// The id of the last event whose introduction was shown.
    /// </summary>
    public const string lastSeenPrefsKey = "lastSeenJamEventIntro";

    [SerializeField]
    private UITexture background;

    [SerializeField]
    private UISprite logo;

    [SerializeField]
    private TurboLabel titleLabel;

    [SerializeField]
    private TurboLabel textLabel;

    [SerializeField]
    private GameObject moreInfoButton;

    /// <summary>
    /// Kept through a stash, since the end screen stashes the intro before it is shown.
    /// </summary>
    [NonSerialized]
    [RestoreFromStash]
    public Action onContinue;

    private string url;

    /// <summary>
    /// An event needs the introduction when it exists and carries an introduction text.
    /// </summary>
    public static bool IsMenuNeeded(JamEvent evnt)
    {
        string text;
        return evnt != null && evnt.exists && evnt.texts != null
            && evnt.texts.TryGetValue(introTextKey, out text) && !string.IsNullOrEmpty(text);
    }

    protected override void Start()
    {
        base.Start();
        Show();
    }

    private void Show()
    {
        JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
        JamEvent evnt = jamEventManager.cachedCurrentEvent.Get();
        if (evnt == null)
        {
            return;
        }

        string title;
        evnt.texts.TryGetValue(introTitleKey, out title);
        string text;
        evnt.texts.TryGetValue(introTextKey, out text);
        evnt.texts.TryGetValue(urlKey, out url);

        titleLabel.text = title ?? string.Empty;
        textLabel.text = text ?? string.Empty;
        moreInfoButton.SetActive(!string.IsNullOrEmpty(url));

        Texture2D backgroundTexture = jamEventManager.GetTexture(evnt, "jam_background");
        if (backgroundTexture != null)
        {
            background.mainTexture = backgroundTexture;
        }

        UIAtlas atlas = jamEventManager.GetAtlas(evnt);
        if (atlas != null && atlas.GetSprite("jam_logo") != null)
        {
            logo.atlas = atlas;
            logo.spriteName = "jam_logo";
            logo.gameObject.SetActive(true);
        }
        else
        {
            logo.gameObject.SetActive(false);
        }

        PlayerPrefs.SetString(lastSeenPrefsKey, evnt.id ?? string.Empty);
        PlayerPrefs.Save();
    }

    private void OnClickContinue()
    {
        // The continuation pushes the next menu, which removes this one; it must run only once.
        Action continuation = onContinue;
        onContinue = null;
        if (continuation != null)
        {
            continuation();
        }
        else
        {
            MonoSingleton<MenuSystem>.instance.Pop();
        }
    }

    private void OnClickMoreInfo()
    {
        if (!string.IsNullOrEmpty(url))
        {
            Application.OpenURL(url);
        }
    }

    /// <summary>
    /// Going back skips the introduction: the menu it stands in front of may not be under it.
    /// </summary>
    public override void OnClickBack()
    {
        OnClickContinue();
    }
}
