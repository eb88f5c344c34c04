/*
 * Builds and runs the jam menu, a scrolling grid of cards for the current jam round: one card per
 * track plus overall, division, shop and optional quest and premium cards. Start registers a
 * listener on the cached jam round. Update refreshes and polls that listener each frame, and it
 * rebuilds the cards through StartNewRound when the board id or round number changes, or through
 * UpdateRound otherwise. The cards list holds the grid order, and PushCards walks it to slide
 * later cards aside when a panel is open. Play downloads a missing track, asks for highscores,
 * picks one opponent or the player's own replay, and hands off to the replay downloader. Event
 * logos and backgrounds come from a polled event helper, and all downloaders and listeners advance
 * only when Update polls them.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasania;
using Drasania.Net;
using TurboPublicAPI;
using Quests;
using System;
using System.Linq;

/// <summary>
/// Keeps the cards list in display order: premium and quest cards when visible, then the track
/// cards in level order, then overall, division and shop; PushCards and GetTrackCard both depend on
/// this order.
/// </summary>
public class JamMenu : Menu
{
    //==========================================================================================
    //Serialized private fields
    //==========================================================================================
    [SerializeField]
    JamCardOverall overallCard;
    [SerializeField]
    JamCardQuest questCard;
    [SerializeField]
    JamCardDivision divisionCard;
    [SerializeField]
    JamCardShop shopCard;
    /// <summary>
    /// Runtime clone of premiumCardTemplate made by CreatePremiumCard; it is replaced by a fresh
    /// clone each time RemovePremiumCardAnimated destroys it.
    /// </summary>
    JamCardPremium premiumCard;
    /// <summary>
    /// Prefab that is cloned for each premium card; the template itself is never shown.
    /// </summary>
    [SerializeField]
    JamCardPremium premiumCardTemplate;
    [SerializeField]
    JamCardTrack trackTemplate;
    [SerializeField]
    GameObject infoButton;
    public UIScrollView scrollView;
    [SerializeField]
    DynamicGrid grid;
    [SerializeField]
    TurboLabel newRoundIn;
    [SerializeField]
    TurboLabel newRoundTime;

    //Animations
    [SerializeField]
    float slideOutDuration;
    [SerializeField]
    AnimationCurve slideOutTween;

    //==========================================================================================
    //Other fields
    //==========================================================================================
    [NonSerialized]
    public List<JamCardBase> cards = new List<JamCardBase>();
    /// <summary>
    /// Logo object created while an event with a "jam_logo" sprite is shown; it is destroyed before
    /// a new one is made and when the event goes away.
    /// </summary>
    GameObject eventLogo;
    protected EventMenuHelper.Restorable eventPoll;
    bool isShowingEventLogo;
    bool isShowingEventBackground;

    /// <summary>
    /// Survives a stash, so OnEnter skips Init when the menu is restored and only rebuilds through
    /// roundNeedsUpdate.
    /// </summary>
    [RestoreFromStash]
    public CachedJamRound cachedJamRound;
    /// <summary>
    /// Created in Start and never cleared; Update passes it to cachedJamRound.Refresh and polls it
    /// every frame.
    /// </summary>
    FileCacheListener cachedJamRoundListener;
    /// <summary>
    /// Board id and round number of the round the cards were built for; the listener compares them
    /// with freshly loaded data to choose between a full new round and an in-place update.
    /// </summary>
    string jamRoundBoardId;
    long jamRoundNumber;

    /// <summary>
    /// Ids of cards whose slide-out panel was open, gathered before a rebuild or stash and
    /// reapplied, then cleared, by UpdateRound.
    /// </summary>
    [RestoreFromStash]
    List<string> openSlideOutPanels = new List<string>();

    long premiumRoundsLeft;
    /// <summary>
    /// Set on exit and on stash restore so the next OnEnter rebuilds the cards from the cached
    /// round.
    /// </summary>
    bool roundNeedsUpdate;

    //Track and replay downloader
    TrackDownloader trackDownloader;
    ReplayDownloader replayDownloader;
    FileCacheListener fileCacheListener;

    //Number of opponents to play against on next jam.
    const int opponentCount = 1;
    /// <summary>
    /// Set by Refresh so the next successful load rebuilds the cards even when the file comes back
    /// unchanged; UpdateRound clears it.
    /// </summary>
    bool forcedRefresh = false;

    //==========================================================================================
    //Properties
    //==========================================================================================


    bool m_isPremiumCardVisible;
    /// <summary>
    /// Showing the card moves it under the grid and appends it to cards; hiding it moves it under
    /// the scroll view and drops it from cards. Either way RepositionCards then lays out the grid
    /// again.
    /// </summary>
    public bool isPremiumCardVisible
    {
        get
        {
            return m_isPremiumCardVisible;
        }
        set
        {
            // Returns early only when both the stored flag and the object's active state already
            // match, so a card that UpdateRound deactivated directly is still placed again when
            // set to true.
            if (value == m_isPremiumCardVisible && value == premiumCard.gameObject.activeSelf)
                return;
            
            m_isPremiumCardVisible = value;

            //Place or disable the card
            if (value)
            {
                // Position and scale are reset because the card may come back from the scroll view
                // with another local transform; the grid layout then places it.
                premiumCard.transform.parent = grid.transform;
                premiumCard.transform.localPosition = Vector3.zero;
                premiumCard.transform.localScale = Vector3.one;
                cards.Add(premiumCard);
            }
            else
            {
                premiumCard.transform.parent = scrollView.transform;
                cards.Remove(premiumCard);
            }
            premiumCard.gameObject.SetActive(value);
            RepositionCards();
        }
    }
    /// <summary>
    /// Hides the premium card and lets the others slide into its space. The grid is laid out
    /// without it, then every card is pushed instantly right by the premium card's width, and
    /// finally eased back to zero extra distance. The old card is destroyed and a hidden new clone
    /// is made, so isPremiumCardVisible always has a card to show.
    /// </summary>
    public void RemovePremiumCardAnimated()
    {
        m_isPremiumCardVisible = false;
        premiumCard.gameObject.SetActive(false);
        cards.Remove(premiumCard);
        grid.Reposition();
        // Start positions must be recorded from the new layout before PushCards, because pushes
        // are offsets from these saved positions.
        for (int i = 0; i < cards.Count; ++i)
            cards[i].SaveStartPosition();
        // For example, with a gridItemWidth of 250 every card first jumps 250 to the right and
        // then animates back over slideOutDuration using slideOutTween.
        PushCards(true, premiumCard.gridItemWidth);
        PushCards(false);
        Destroy(premiumCard.gameObject);
        CreatePremiumCard();

    }
    
    bool m_isQuestCardVisible;
    /// <summary>
    /// Works the same way as isPremiumCardVisible, but for the quest card, which is a fixed
    /// serialized object and is never recreated.
    /// </summary>
    public bool isQuestCardVisible
    {
        get
        {
            return m_isQuestCardVisible;
        }
        set
        {

            if (value == m_isQuestCardVisible && value == questCard.gameObject.activeSelf)
                return;

            m_isQuestCardVisible = value;
            //Place or disable the card
            if (value)
            {
                questCard.transform.parent = grid.transform;
                questCard.transform.localPosition = Vector3.zero;
                questCard.transform.localScale = Vector3.one;
                cards.Add(questCard);
            }
            else
            {
                questCard.transform.parent = scrollView.transform;
                cards.Remove(questCard);
            }
            questCard.gameObject.SetActive(value);
            RepositionCards();
        }
    }


    //==========================================================================================
    //Lifecycle methods
    //==========================================================================================
    void Awake()
    {
        //Remove template cards
        trackTemplate.gameObject.SetActive(false);
        // Overall and division are reused scene objects, not templates; they stay hidden until
        // UpdateRound places them in the grid.
        overallCard.gameObject.SetActive(false);
        divisionCard.gameObject.SetActive(false);
        CreatePremiumCard();
    }

    /// <summary>
    /// Clones the template into the grid, keeping local coordinates because SetParent is called
    /// with false, and leaves the clone inactive until isPremiumCardVisible shows it.
    /// </summary>
    void CreatePremiumCard()
    {
        GameObject obj = GameObject.Instantiate(premiumCardTemplate.gameObject) as GameObject;
        obj.name = premiumCardTemplate.gameObject.name;
        obj.transform.SetParent(grid.transform, false);
        obj.SetActive(false);
        premiumCard = obj.GetComponent<JamCardPremium>();
        premiumCard.Init(this);
        
    }

    /// <summary>
    /// Takes the round cached by the jam manager and builds every card from it; OnEnter calls this
    /// only when no round was restored from the stash.
    /// </summary>
    public void Init()
    {
        cachedJamRound = MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound;
        StartNewRound();
    }
    

    /// <summary>
    /// Handler for the top bar refresh button. It clears the card stats and the quest labels, then
    /// marks the round out of date so the next Refresh call in Update reloads it.
    /// </summary>
    void Refresh()
    {
        // Without this flag the listener would ignore a reload that returns an unchanged file, and
        // the cleared stats would not be filled in again.
        forcedRefresh = true;
        foreach (var card in cards)
            card.ClearStats();
        UpdateQuestCard();
        cachedJamRound.MarkOutOfDate();
    }

    /// <summary>
    /// Shows the stats popup for the cached round; it passes false for the payout flag that Update
    /// sets from the quest cash reward.
    /// </summary>
    void OpenPreviousJamStats()
    {
        JamRound jamRound = cachedJamRound.Get();
        JamStatsPopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<JamStatsPopup>();
        popup.Init(jamRound, false);
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    /// <summary>
    /// Records open panels so the rebuild after StashRestore can reopen them.
    /// </summary>
    public override void StashSave()
    {
        SaveOpenSlideOutPanels();
    }

    /// <summary>
    /// Only flags a rebuild; the actual rebuild is left to the next OnEnter, which calls
    /// StartNewRound.
    /// </summary>
    public override void StashRestore()
    {
        roundNeedsUpdate = true;
    }

    /// <summary>
    /// Adds the previous-jam and refresh buttons to the top bar, then builds the cards on first
    /// entry or rebuilds them after an exit or stash restore.
    /// </summary>
    public override void OnEnter()
    {
        base.OnEnter();
        TopBar.instance.ShowExtraButton(TopBar.Icon.PreviousJam, OpenPreviousJamStats);
        TopBar.instance.ShowExtraButton(TopBar.Icon.Refresh, Refresh);
        // When Init runs here and roundNeedsUpdate is also set, StartNewRound runs twice in this
        // call.
        if (cachedJamRound == null)
            Init();
        if (roundNeedsUpdate)
        {
            StartNewRound();
            roundNeedsUpdate = false;

        }
        MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.jam.enter");
    }

    public override void OnClickBack()
    {
        base.OnClickBack();
        MonoSingleton<AdManager>.instance.ShowAd("exit_jam");
    }

    /// <summary>
    /// Marks the cards stale so the next entry rebuilds them from the current cached round.
    /// </summary>
    public override void OnExit()
    {
        base.OnExit();
        roundNeedsUpdate = true;
    }

    /// <summary>
    /// Loads followings if needed, registers the round listener that drives all later rebuilds, and
    /// starts event polling for the current round.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        Followings followings = MonoSingleton<TurboNet>.instance.followings;
        if (!followings.isLoaded)
            followings.Refresh();

        // Runs when a refresh of the cached round completes; Failure and ConnectionFailed are
        // ignored, so the cards stay as they were.
        cachedJamRoundListener = new FileCacheListener((FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)=>
            {
                switch (status)
                {
                    case FileCacheStatus.Success:
                        // An unchanged file is acted on only after a manual Refresh.
                        if (fileStatus == FileCacheFileStatus.Updated || forcedRefresh)
                        {
                            JamRound jamRound = cachedJamRound.Get();
                            // A different board or round number means a new jam. The current event
                            // is marked out of date as well, and StartNewRound records the new
                            // identity; otherwise the existing cards are updated for the same
                            // round.
                            if (jamRoundBoardId != jamRound.boardId.id || jamRoundNumber != jamRound.roundNumber)
                            {
                                MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.MarkOutOfDate();
                                StartNewRound();
                            }
                            else
                            {
                                UpdateRound(jamRound);
                            }
                            JamQuestManager questManager = MonoSingleton<JamQuestManager>.instance;
                            questManager.Refresh(jamRound);
                            isQuestCardVisible = (questManager.currentQuest != null);
                            
                        }
                        break;

                    case FileCacheStatus.Failure:
                        break;

                    case FileCacheStatus.ConnectionFailed:
                        break;
                }
            });

        // Passes true for isCurrentRound, so the current event comes from the event manager's
        // cache; runOnlyOnce is false, so eventPoll stays set and Update keeps polling.
        CachedJamEvent jamEvnt = GetEvent(cachedJamRound.Get(), true);
        SetupEvent(jamEvnt, false);
    }

    /// <summary>
    /// Records which round is shown, so the listener can spot a change, then rebuilds the cards.
    /// </summary>
    void StartNewRound()
    {
        JamRound jamRound = cachedJamRound.Get();
        jamRoundBoardId = jamRound.boardId.id;
        jamRoundNumber = jamRound.roundNumber;
        overallCard.title.text = Language.GetTranslatedText("GENERAL_JAM_OVERALL");

        UpdateRound(jamRound);
    }

    /// <summary>
    /// Rebuilds the whole grid from a round. Open panel ids are saved, track cards are destroyed
    /// and all other cards hidden, and the grid is emptied. Cards are then added in the fixed order
    /// premium, quest, tracks, overall, division, shop; saved panels are reopened and the layout is
    /// pushed.
    /// </summary>
    void UpdateRound(JamRound jamRound)
    {
        forcedRefresh = false;
        SaveOpenSlideOutPanels();

        //Delete old track cards
        foreach (JamCardBase card in cards)
        {
            // DestroyImmediate removes the track cards at once instead of at the end of the frame,
            // before the grid's children are detached and the list is rebuilt.
            if (card is JamCardTrack)
                DestroyImmediate(card.gameObject);
        }
        cards.Clear();
        questCard.gameObject.SetActive(false);
        overallCard.gameObject.SetActive(false);
        divisionCard.gameObject.SetActive(false);
        shopCard.gameObject.SetActive(false);
        premiumCard.gameObject.SetActive(false);

        // Unparents every card, including the permanent ones, which are then parented again in
        // display order below.
        grid.transform.DetachChildren();

        //Update Overall
        overallCard.divisionCard = divisionCard;
        overallCard.Init(jamRound.boardId);
        overallCard.Refresh();

        // Both setters run RepositionCards straight away, and each one adds its card to the list
        // ahead of the tracks.
        isPremiumCardVisible = Premium.shouldShowJamCard;
        isQuestCardVisible = !(MonoSingleton<JamQuestManager>.instance.currentQuest == null);

        //Create card for each track
        trackDownloader = new TrackDownloader();
        // Tracks whose file is missing start downloading in the background with no completion
        // callback, and Update polls the shared trackDownloader. The card's id is the level's
        // board id, which is what the saved open panel ids are matched against.
        for (int i = 0; i < jamRound.levels.Length; ++i)
        {
            JamRound.Level level = jamRound.levels[i];

            //Clone track card
            JamCardTrack track = Instantiate(trackTemplate) as JamCardTrack;

            //Start track download if not completed
            if (!level.hasTrackFile)
                trackDownloader.DownloadTrack(level.CreateTrackDescriptor(), null);

            // Kept inactive until its labels and icon are set, then shown at the end of the loop
            // body.
            track.gameObject.SetActive(false);
            track.id = level.boardId.id;
            track.trackName.text = level.name;
            track.name = level.name;
            track.Init(level.boardId);
            track.Refresh();
            cards.Add(track);

            //Present card
            track.transform.parent = grid.transform;
            track.transform.localPosition = Vector3.zero;
            track.transform.localScale = Vector3.one;

            //Present environment
            string environment = level.environment;
            Texture2D icon = GameResources.LoadTexture(Environments.GetEnvironmentIconPath(environment));
            // A missing icon for the environment falls back to the unknown environment icon and
            // the translated unknown label.
            if (icon != null)
            {
                track.icon.mainTexture = icon;
                track.environmentLabel.text = Environments.GetName(environment);
            }
            else
            {
                icon = GameResources.LoadTexture(Environments.unknownEnvironmentIconPath);
                track.icon.mainTexture = icon;
                track.environmentLabel.text = Language.GetTranslatedText("MENU_DIVISION_UNKNOWN");
            }

            //Show the track card
            track.gameObject.SetActive(true);
        }

        //Present overall card
        cards.Add(overallCard);
        // The fixed ids "overall" and "division" let saved open panels find these cards again
        // after a rebuild.
        overallCard.id = "overall";
        overallCard.transform.parent = grid.transform;
        overallCard.transform.localPosition = Vector3.zero;
        overallCard.transform.localScale = Vector3.one;
        // Panels start closed; the second argument is true here and in the restore loop below, so
        // the state is set directly rather than animated.
        overallCard.SetSlideOutPanelOpen(false, true);

        //Present division card
        cards.Add(divisionCard);
        divisionCard.id = "division";
        divisionCard.transform.parent = grid.transform;
        divisionCard.transform.localPosition = Vector3.zero;
        divisionCard.transform.localScale = Vector3.one;
        divisionCard.SetSlideOutPanelOpen(false, true);

        //Show shop
        cards.Add(shopCard);
        shopCard.transform.SetParent(grid.transform);

        //Show all permanent cards
        overallCard.gameObject.SetActive(true);
        divisionCard.gameObject.SetActive(true);
        shopCard.gameObject.SetActive(true);


        //Restore open panels
        foreach (string openSlideOutPanel in openSlideOutPanels)
        {
            // Each saved id opens the panel of every card whose id matches it; ids that no longer
            // exist, such as a track from an earlier round, match nothing.
            for (int i = 0; i < cards.Count; ++i)
            {
                if (cards[i].id == openSlideOutPanel)
                    cards[i].SetSlideOutPanelOpen(true, true);
            }
        }

        //Update quest card
        UpdateQuestCard();

        //Clear open panels
        openSlideOutPanels.Clear();
        // The list is cleared first, so the next save starts from the current state.
        RepositionCards();
    }

    /// <summary>
    /// Lays the grid out, saves each card's resting position and applies the current panel offsets
    /// at once without animating.
    /// </summary>
    void RepositionCards()
    {
        grid.Reposition();
        for (int i = 0; i < cards.Count; ++i)
            cards[i].SaveStartPosition();
        PushCards(true);
    }

    /// <summary>
    /// Called every frame from Update to keep the countdown labels current.
    /// </summary>
    void UpdateTimeToNextJam()
    {
        JamRound jamRound = cachedJamRound.Get();
        newRoundIn.text = jamRound.GetNextRoundText();
        newRoundTime.text = jamRound.GetNextJamTime();
    }

    /// <summary>
    /// Returns null when the round has no event id. For the current round it returns the cached
    /// current event; for any other round it looks the event up by id.
    /// </summary>
    public CachedJamEvent GetEvent(JamRound jamRound, bool isCurrentRound)
    {
        CachedJamEvent jamEvent = null;

        if (!string.IsNullOrEmpty(jamRound.eventId))            
        {
            TurboNet net = TurboNet.instance;
            if (isCurrentRound)
                jamEvent = net.jamEventManager.cachedCurrentEvent;
            else
                jamEvent = net.jamEventManager.GetEvent(jamRound.eventId);
        }

        return jamEvent;
    }


    /// <summary>
    /// Wraps the event in a polled helper with two callbacks, one when the event is shown and one
    /// when it is removed. With runOnlyOnce the helper clears eventPoll after the first callback,
    /// so Update stops polling it. A first Poll runs right away, so a cached event can show without
    /// waiting a frame.
    /// </summary>
    protected  void SetupEvent(CachedJamEvent evnt, bool runOnlyOnce)
    {
        // Any previous logo is destroyed first, so repeated callbacks never leave two logos.
        eventPoll = new EventMenuHelper.Restorable(evnt, () =>
            {
                //stop polling because of the event is displayed.
                if (runOnlyOnce)
                    eventPoll = null;

                JamEventManager eventManager = TurboNet.instance.jamEventManager;
                UIAtlas atlas = eventManager.GetAtlas(evnt.Get());

                //Event logo
                if (eventLogo)
                {
                    Destroy(eventLogo);
                    eventLogo = null;
                }

                // The logo is built only if the event atlas has a "jam_logo" sprite; the
                // background below is applied either way.
                if (atlas.GetSprite("jam_logo") != null)
                {
                    eventLogo = new GameObject("EventLogo");
                    eventLogo.layer = LayerMask.NameToLayer("Menu");
                    UISprite uiSprite = eventLogo.AddComponent<UISprite>();
                    uiSprite.atlas = atlas;
                    uiSprite.spriteName = "jam_logo";
                    uiSprite.MakePixelPerfect();
                    uiSprite.depth = 5;
                    // With a top-right pivot the sprite reaches left and down from its origin, so
                    // the collider centre is offset by minus half the size. For example, a 200 by
                    // 80 sprite gets centre (-100, -40) and size 200 by 80.
                    uiSprite.pivot = UIWidget.Pivot.TopRight;
                    uiSprite.width = Platform.GetMenuWidgetSize(uiSprite.width);
                    uiSprite.height = Platform.GetMenuWidgetSize(uiSprite.height);
                    BoxCollider collider = eventLogo.AddComponent<BoxCollider>();
                    collider.isTrigger = true;
                    collider.center = new Vector2(-uiSprite.width, -uiSprite.height) * 0.5f;
                    collider.size = new Vector2(uiSprite.width, uiSprite.height);

                    string eventLogoUrl = null;
                    // The link comes from the event's "jam_url" text; if that key is missing or
                    // empty, clicking the logo does nothing.
                    evnt.Get().texts.TryGetValue("jam_url", out eventLogoUrl);

                    UIButton button = eventLogo.AddComponent<UIButton>();
                    button.defaultColor = button.disabledColor = button.hover = Color.white;
                    button.pressed = EventConstants.eventLogoPressedColor;
                    button.duration = 0f;
                    button.onClick.Add(new EventDelegate(() =>
                        {
                            if (!string.IsNullOrEmpty(eventLogoUrl))
                                Application.OpenURL(eventLogoUrl);
                        }));
                    uiSprite.color = Color.white;
                    eventLogo.transform.localPosition = Vector3.zero;

                    // The info button is hidden while an event logo is shown and shown again when
                    // the event is removed.
                    if (infoButton != null)
                        infoButton.SetActive(false);
                }

                //Event background
                Texture2D backgroundTexture = eventManager.GetTexture(evnt.Get(), "jam_background");
                // The background is replaced whenever the event is shown, with or without a logo.
                MenuSystem.instance.ChangeBackground(backgroundTexture, false);
            }, 
            () =>
            {
                //Stop polling because the event is removed.
                if (runOnlyOnce)
                    eventPoll = null;

                // Undoes what the shown callback did: shows the info button again, removes the
                // logo and restores the menu background.
                if (infoButton != null)
                    infoButton.SetActive(true);

                if (eventLogo)
                {
                    Destroy(eventLogo);
                    eventLogo = null;
                }
                MenuSystem.instance.RestoreBackground();
            });

        // Polls once at once; after that, Update keeps polling while eventPoll is set.
        eventPoll.Poll();
    }

    /// <summary>
    /// Fills the quest card from the current quest and marks that quest as seen. With no quest it
    /// returns at once and leaves the labels as they were.
    /// </summary>
    void UpdateQuestCard()
    {
        JamQuest quest = MonoSingleton<JamQuestManager>.instance.currentQuest;
        if (quest == null)
            return;

        questCard.questInfoLabel.text = quest.requirementDescription;
        MonoSingleton<JamQuestManager>.instance.hasSeenCurrentQuest = true;

        Rewards.RewardSet rewards = quest.rewards;
        // Rewards are shown as one money string combining the cash and gold totals; with no reward
        // set the label is cleared.
        if (rewards!=null)
        {
            string payoutText = new Money(rewards.totalCashAmount, rewards.totalGoldAmount).turboLabelString;
            questCard.questRewardLabel.text = Language.GetTranslatedText("MENU_JAM_JAMQUESTREWARD", payoutText); 
        }
        else 
        {
            questCard.questRewardLabel.text = string.Empty;
        }

        //Special case, finish all rounds on a day quest, hide the "played today" labels for played rounds.
        if (quest.id == "finishAllTracksJamQuest")
        {
            // Reads the level list from the jam manager's round rather than from cachedJamRound.
            JamRound jamRound = TurboNet.instance.jamManager.jamRound;
            for (int i = 0; i < jamRound.levels.Length; ++i)
            {
                JamRound.Level level = jamRound.levels[i];
                // The key is built per level index, such as "jam_level_2_played_today"; a missing
                // variable reads as 0, meaning not played.
                string levelStatsKey = "jam_level_" + level.index + "_played_today";
                int hasPlayedToday = MonoSingleton<TurboVariables>.instance.GetPersistentVariable(levelStatsKey, 0);
                JamCardTrack card = GetTrackCard(level.index);
                // The marker is shown only for levels not yet played today, and only while the
                // quest is still open.
                card.playedTodayRoot.SetActive(hasPlayedToday == 0 && !quest.isCompleted);
            }
        }
    }

    /// <summary>
    /// Counts only track cards in list order, skipping the premium, quest and permanent cards.
    /// Index 2 returns the third track card, whatever other cards come before it.
    /// </summary>
    public JamCardTrack GetTrackCard(int index)
    {
        int current = 0;
        for (int i = 0; i < cards.Count; i++)
        {
            if (cards[i] is JamCardTrack)
            {
                if (index == current)
                {
                    JamCardTrack card = (JamCardTrack) cards[i];
                    return card;
                }
                current++;
            }
        }
        // Thrown when the list holds no more than index track cards, for example before the cards
        // are built.
        throw new System.Exception("No track card with index "+ index);
    }


    /// <summary>
    /// Starts a jam race on a level. If the track file is missing it downloads it first and calls
    /// itself again once the file exists. It then requests highscores near the player's own score
    /// and, once they arrive, plays against one opponent's replay or the player's own.
    /// </summary>
    public void Play(JamRound.Level level, bool isGumblerJam = false)
    {
        TrackDescriptor track = level.CreateTrackDescriptor();
        GameSystem.GameMode gameMode = GameSystem.GameMode.Jam;

        //Download missing track
        if (!level.hasTrackFile)
        {
            // Aborting clears trackDownloader, so Update stops polling it and its callbacks do not
            // run.
            ActivityPopup.Show(Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGTRACK"), () =>
                {
                    trackDownloader = null;
                    //Abort
                });

            // Replaces any background download that UpdateRound started for other tracks.
            trackDownloader = new TrackDownloader();
            trackDownloader.DownloadTrack(track, 
                () =>
                {
                    trackDownloader = null;
                    ActivityPopup.Hide();
                    // The file now exists, so the second call skips the download branch.
                    Play(level, isGumblerJam);
                },
                (errorMessage) =>
                {
                    trackDownloader = null;
                    ActivityPopup.Hide();
                    Alert.ShowError(Language.GetTranslatedText("POPUP_ACTIVITY_FAILEDTODOWNLOADTRACK"), errorMessage, Alert.Type.Ok);
                });
            return;
        }


        // A gumbler jam keeps a board id built from null, so the local score and highscore lookups
        // use that id instead of the track's board.
        BoardId boardId = new BoardId(null);        
        if (!isGumblerJam)
            boardId = track.boardId;

        JamRound jamRound = TurboNet.instance.jamManager.jamRound;
        ActivityPopup.Show(Language.GetTranslatedText("POPUP_ACTIVITY_FINDINGOPPONENTS"), () =>
        {
            fileCacheListener = null;
            //Abort
        });

        //Get my score, use this to select an opponent
        LocalScores.Score myLocalScore = TurboNet.instance.GetLocalScores().GetScore(boardId.id);
        // With no local score, myScore stays null and is passed on as such to the highscore
        // request.
        long? myScore = myLocalScore == null ? null : (long?)myLocalScore.score;

        // Asks for opponentCount scores around myScore; the 0 argument is passed through
        // unchanged.
        CachedMultipleHighscores cachedMultipleHighscores = TurboNet.instance.jamManager.GetCachedMultipleHighscore(boardId.id, opponentCount, 0, myScore);

        //Listen to highscores
        fileCacheListener = new FileCacheListener((FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) =>
            {
                // Clearing the field stops Update from polling again, so this body runs at most
                // once per request.
                fileCacheListener = null;
                ActivityPopup.Hide();

                //Got highscores
                MultipleHighscores multiple = cachedMultipleHighscores.Get();

                replayDownloader = new ReplayDownloader();

                //Determine what to play
                CachedJamEvent jamEvent = GetEvent(jamRound, true);
                GameSystemSettings gameSettings = new GameSystemSettings();
                gameSettings.isPlayingMultiplePeople = true;
                gameSettings.evnt = jamEvent == null ? null : jamEvent.Get();

                //The situations when user needs to play against him self.
                bool playAgainstMyself = false;

                // Falls back to the player's own replay when no scores came back at all.
                if (multiple == null || (multiple.betterScores.Count == 0 && multiple.worseScores.Count == 0))
                {
                    playAgainstMyself = true;
                }
                else if (multiple.betterScores.Count > 0)
                {
                    long opponentScore = multiple.betterScores[0].score;
                    // Also plays against oneself when the player has a score and it is lower than
                    // the first better score.
                    if (myScore.HasValue && myScore.Value < opponentScore)
                    {
                        playAgainstMyself = true;
                    }
                }

                // Alerts about playing alone or against oneself are enabled only when the
                // highscore fetch failed.
                bool isCachedHighscoresFailed = status == FileCacheStatus.Failure || status == FileCacheStatus.ConnectionFailed;
                replayDownloader.isAlertPlayAgainstMyselfEnabled = isCachedHighscoresFailed;
                replayDownloader.isAlertPlayWithoutOpponentEnabled = isCachedHighscoresFailed;

                if (playAgainstMyself)
                {
                    gameSettings.isPlayingAgainstMyself = true;

                    PublicProfile myProfile = PublicProfile.GetMe();
                    Profile profileMe = myProfile.ToProfile();
                    string localReplayPath = JamManager.GetCachedReplayPath(boardId.id, myProfile.userId);
                    bool showProgressbarBlocker = true;
                    replayDownloader.DownloadAndPlayReplay(track, boardId.id,
                        profileMe, gameSettings, gameMode,
                        showProgressbarBlocker, localReplayPath);
                }
                else
                {
                    // Mathf.Min(0, n) is 0 for any count, so better scores are taken first. With
                    // opponentCount 1: 3 better and 5 worse gives requestBetter 1 and requestWorse
                    // 0; 0 better and 5 worse gives requestBetter 0 and requestWorse 1. In this
                    // branch the two together always come to exactly one opponent.
                    int numBetterScores = multiple.betterScores.Count;
                    int numWorseScores = multiple.worseScores.Count;
                    int requestWorse = Mathf.Min(0, numWorseScores);
                    int requestBetter = Mathf.Min(opponentCount-requestWorse, numBetterScores);
                    requestWorse = Mathf.Min(opponentCount-requestBetter, numWorseScores);

                    List<ReplayDownloader.OpponentScore> scoreOpponents = new List<ReplayDownloader.OpponentScore>();
                    for (int i = 0; i < requestWorse; ++i)
                    {
                        // Worse scores are read from the end of the list backwards.
                        MultipleHighscores.Score score = multiple.worseScores[numWorseScores - 1 - i];
                        scoreOpponents.Add(new ReplayDownloader.OpponentScore(score.ToProfile(), score.score));
                    }
                    for (int i = 0; i < requestBetter; ++i)
                    {
                        MultipleHighscores.Score score = multiple.betterScores[i];
                        scoreOpponents.Add(new ReplayDownloader.OpponentScore(score.ToProfile(), score.score));
                    }

                    foreach (ReplayDownloader.OpponentScore opponentScore in scoreOpponents)
                    {
                        Profile profile = opponentScore.profile;
                        // Opponent profiles are normalised before the race: level is set to 0 and
                        // an empty name gets a placeholder.
                        profile.level = 0;
                        if (string.IsNullOrEmpty(profile.name))
                            profile.name = "<Missing Nickname>";
                    }

                    //Randomize opponents
                    scoreOpponents = scoreOpponents.OrderBy(i => UnityEngine.Random.Range(0, 10000)).ToList();

                    // The random reordering above has no effect on the order while the list holds
                    // a single opponent.
                    bool showProgressbarBlocker = true;
                    replayDownloader.DownloadAndPlayReplays(gameMode, track, boardId.id,
                        scoreOpponents, gameSettings,
                        showProgressbarBlocker);
                }
            });

        // Starts the highscore request; the listener answers later, when Update polls it.
        cachedMultipleHighscores.RefreshNow(fileCacheListener);
    }

    //==========================================================================================
    //Update methods
    //==========================================================================================
    protected override void Update()
    {
        // All polling, quest and popup handling is skipped while the menu system is transitioning,
        // but downloaded user data is still applied at the end of every frame.
        base.Update();

        if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            //Poll event
            if (eventPoll != null)
                eventPoll.Poll();

            if (trackDownloader != null)
                trackDownloader.Poll();

            if (replayDownloader != null)
                replayDownloader.Poll();

            if (fileCacheListener != null)
                fileCacheListener.Poll();

            if (cachedJamRoundListener != null)
            {
                // The round is refreshed every frame through its listener; presumably the cache
                // only reloads when marked out of date.
                cachedJamRound.Refresh(cachedJamRoundListener);
                cachedJamRoundListener.Poll();
            }

            //Update counter
            UpdateTimeToNextJam();

            JamQuestManager questManager = MonoSingleton<JamQuestManager>.instance;
            // When the quest manager asks for a new quest, the quest card visibility is refreshed.
            // The active main menu item is also updated if it is a JamItem and a quest exists.
            if (questManager.shouldChangeQuest)
            {
                questManager.Refresh(MonoSingleton<TurboNet>.instance.jamManager.jamRound);
                isQuestCardVisible = (questManager.currentQuest != null);
                if (questManager.currentQuest != null)
                {
                    if (MainMenuItemList.activeMainMenuItem is JamItem)
                    {
                        JamItem jamItem = MainMenuItemList.activeMainMenuItem as JamItem;
                        jamItem.UpdateQuest();                    
                    }
                }
                
            }

            //Bad currency hack:
            if(Premium.hasPremium)
            {
                // Hides the premium card each frame while the player has premium; the setter
                // returns at once once the card is already hidden.
                isPremiumCardVisible = false;
            }


            //New jam round, find out what we did
            if (!MonoSingleton<PopupSystem>.instance.IsActive())
            {
                JamRound jamRound = cachedJamRound.Get();
                JamDivision jamDivision = TurboNet.instance.jamManager.jamDivision;
                // Runs only when no popup is active, so the round-end stats popup waits until
                // other popups close.
                if (jamDivision.isNewJamRound)
                {
                    divisionCard.UpdateCard(jamRound.boardId, overallCard.hasPlayed);
                    // The flag is cleared and saved before the popup is pushed, so the popup
                    // appears once per new round.
                    jamDivision.isNewJamRound = false;
                    jamDivision.Save(true);

                    JamStatsPopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<JamStatsPopup>();
                    // The popup shows the successful payout only when the quest manager holds a
                    // positive cash reward for the round.
                    bool showSuccessfullPayout = questManager.currentCashRewardForJamRound > 0;
                    popup.Init(jamRound, showSuccessfullPayout);
                    MonoSingleton<PopupSystem>.instance.Push(popup);
                }
            }
        }

        //Apply any newly downloaded state
        Synchronizer sync = MonoSingleton<Synchronizer>.instance;
        if (sync.isGoodTimeToApplyDownloadedUserData)
            sync.ApplyDownloadedUserData();
    }

    //==========================================================================================
    //Other methods
    //==========================================================================================

    public void PushCards(bool instant, float extraDistance = 0f)
    {
        // Each card is offset by the total slide-out distance of all open panels before it in the
        // list. For example, with extraDistance 0 and cards A (open, 120), B (closed), C (open,
        // 80): A gets 0, B gets 120, C gets 120, and any following card gets 200.
        float totalDistance = extraDistance;

        for (int i = 0; i < cards.Count; ++i)
        {
            cards[i].PushCard(totalDistance, slideOutDuration, slideOutTween, instant);

            //Add opened for next run
            if (cards[i].isSlideOutPanelOpen)
                totalDistance += cards[i].slideOutDistance;
        }
    }

    /// <summary>
    /// Appends ids without clearing, so every id stays until UpdateRound clears the list after
    /// restoring.
    /// </summary>
    void SaveOpenSlideOutPanels()
    {
        foreach (JamCardBase card in cards)
        {
            if (card.isSlideOutPanelOpen)
                openSlideOutPanels.Add(card.id);
        }
    }

    //Scrollview ResetPosition() does not get the layout right the first frame
    int lateUpdateCount;
    /// <summary>
    /// Skips the first LateUpdate, resets the scroll view on the second and does nothing after
    /// that; the counter is never reset, so this happens once in the component's lifetime.
    /// </summary>
    void LateUpdate()
    {
        if (lateUpdateCount < 1)
            lateUpdateCount++;
        else if (lateUpdateCount == 1)
        {
            scrollView.ResetPosition();
            lateUpdateCount++;
        }
    }
}
