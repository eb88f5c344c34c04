/*
 * Builds and drives a scrolling list of time attack tracks, taken either from career progress or
 * from premium weekly tracks. Init fills allItems with strings (section titles or the premium
 * countdown sentinel) and TrackInfo entries. It then gives InfiniteScroll a populate delegate that
 * maps each index onto a pooled ScrollItem. Section titles also record a scroll offset in titles,
 * which Update compares against the current scroll to fade the header label between sections.
 * Scroll position is saved to GamePrefs per mode on exit and stash, and restored after the list is
 * rebuilt.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using TimeAttack;
using Drasania.Net;
using Random = UnityEngine.Random;

/// <summary>
/// The time attack menu.
/// </summary>
public class TimeAttackMenu : Menu
{
    [SerializeField] UIPanel clippingPanel;
    [SerializeField] InfiniteScroll infiniteScroll;

    [SerializeField] UIPanel divisionTitlePanel;
    [SerializeField] TurboLabel divisionTitleLabel;

    /// <summary>
    /// Row model in display order. Each entry is either a string (a title, or the literal
    /// "PremiumNewTrackItem" sentinel) or a TrackItem.TrackInfo; the populate delegate switches on
    /// these types.
    /// </summary>
    List<object> allItems = new List<object>();

    /// <summary>
    /// Header titles in the order they were added. Their scrollPosition values rise with
    /// allItems.Count, and UpdateTitle relies on that ascending order.
    /// </summary>
    List<Title> titles = new List<Title>();
    class Title
    {
        public string text;
        public float scrollPosition;
    }

    TweenAlpha titleTween;

    string currentTitle;

    bool useRockets;

    /// <summary>
    /// Static, so the mode survives while the menu is stashed and can be passed back to Init on
    /// restore.
    /// </summary>
    static bool stashedIsPremiumTracks;

    public static string cacheDirectory
    {
        // Directory.CreateDirectory returns without error if the folder exists, so every read
        // guarantees the path exists before it is returned.
        get
        {
            string directory = Path.Combine(Paths.AppTemporaryDataPath, "TimeAttack");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public bool isPremiumTracks { protected set; get; }

    bool isInitialized;

    void Awake()
    {
        titleTween = divisionTitlePanel.GetComponent<TweenAlpha>();
    }

    /// <summary>
    /// Must run after Awake and before the first Update, because UpdateTitle reads titles[0] and
    /// UpdatePremiumTracks reads the scroll's visible range.
    /// </summary>
    public void Init(bool isPremiumTracks)
    {
        this.isPremiumTracks = isPremiumTracks;

        TurboNet tn = TurboNet.instance;
        // Followings are refreshed only for an authenticated user whose list has not loaded yet.
        if(tn.IsAuthenticated())
        {
            Followings followings = tn.followings;
            if(!followings.isLoaded)
            {
                followings.Refresh();
            }   
        }

        if(isPremiumTracks)
        {
            InitPremiumTracks();
        }
        else
        {
            InitCareerTimeAttack();
        }
        
        // The scroll is cleared and sized to allItems only after a builder has filled the list, so
        // totalNumberOfItems matches the rows the delegate can serve.
        infiniteScroll.Clear();
        infiniteScroll.totalNumberOfItems = allItems.Count;

        // Fills up to numberOfItems pooled objects starting at offset, which is clamped to 0. It
        // stops at the end of allItems and returns how many it filled. Example: offset 5,
        // numberOfItems 4 and 7 items fill indexes 5 and 6 and return 2.
        infiniteScroll.populateItems = delegate (int offset, int numberOfItems, List<GameObject> itemList)
        {
            int itemIndex = 0;

            for(int i=Mathf.Max(offset,0); itemIndex < numberOfItems && i < allItems.Count; itemIndex++, i++)
            {
                itemList[itemIndex].SetActive(true);
                object item = allItems[i];

                ScrollItem scrollItem = itemList[itemIndex].GetComponentInChildren<ScrollItem>();
                if (item is string)
                {
                    string text = (string)item;
                        
                    // The sentinel string becomes the countdown card; any other string becomes a
                    // section title row.
                    if (text == "PremiumNewTrackItem")
                    {
                        scrollItem.InitPremiumNewTrack();
                    }
                    else
                    {
                        scrollItem.Init(text);
                    }
                }
                else if (item is TrackItem.TrackInfo)
                {
                    TrackItem.TrackInfo trackInfo = (TrackItem.TrackInfo)item;
                    scrollItem.Init(trackInfo, useRockets);
                }
                else
                {
                    Debug.LogError("Invalid item type in scroll list");
                }
            }

            return itemIndex;
        };

        infiniteScroll.Init();

        // A null value means nothing was saved for this mode, so the list starts at the top.
        InfiniteScroll.ScrollPosition? savedScrollPosition = LoadScrollPosition();
        if(!savedScrollPosition.HasValue)
        {
            infiniteScroll.JumpToTop();
        }
        else
        {
            infiniteScroll.scrollPosition = savedScrollPosition.Value;

            // A restored position with a negative first index is snapped to item 0.
            if(infiniteScroll.scrollPosition.firstIndex < 0)
            {
                infiniteScroll.JumpToItem(0, true);
            }
        }

        infiniteScroll.scrollView.disableDragIfFits = true;

        isInitialized = true;
    }

    public override void OnEnter()
    {
        base.OnEnter();

        if (isPremiumTracks)
        {
            MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.premium_tracks.enter");
        }
        else
        {
            MonoSingleton<Analytics>.instance.TrackSwrveEvent("menu.time_attack.enter");
        }
    }

    /// <summary>
    /// Walks the main menu items in order and adds a row for each completed, non-pro track, mission
    /// or boss. trackNumber advances for every track in a listed division and for every non-pro
    /// mission or boss, even when no row is added. This keeps numbering tied to career order.
    /// trackBackground restarts at 0 for each non-pro division and rises only when a row is added.
    /// </summary>
    void InitCareerTimeAttack()
    {
        bool unlockAllTracksCheatEnabled = DebugSettings.instance.unlockAllTimeAttackTracks;
            
        List<MainMenuItem> desiredItems = new List<MainMenuItem>();
        desiredItems.AddRange(MonoSingleton<MainMenuItemList>.instance.allItems);

        int trackNumber = 1;
        int trackBackground = 0;
        for (int i = 0; i < desiredItems.Count; i++)
        {
            MainMenuItem desiredItem = desiredItems[i];

            if (desiredItem is DivisionItem)
            {
                DivisionItem divisionItem = desiredItem as DivisionItem;
                Division division = divisionItem.division;

                // Pro divisions are skipped entirely and add no titles, rows or track numbers.
                if (division.isProDivision) { continue; }

                trackBackground = 0;

                // A division with no completed track adds nothing, and its tracks do not advance
                // trackNumber unless the unlock cheat is on. Example: 3 tracks with 2 completed
                // add numbers n to n+2 and backgrounds 0 and 1.
                if (division.CountCompletedTracks() > 0 || unlockAllTracksCheatEnabled)
                {
                    // The first division's title only sets the header and adds no row; later
                    // divisions also insert a title row.
                    if(division.divisionIndex == 0)
                    {
                        AddTitle(division.title);
                    }
                    else
                    {
                        AddTitleItem(division.title);
                    }
                    

                    for (int j = 0; j < division.tracks.Count; j++)
                    {
                        TrackDescriptor track = division.tracks[j];
                        if (division.IsTrackCompleted(track) || unlockAllTracksCheatEnabled)
                        {
                            // Every listed division track gets the Easy quickplay rewards for its
                            // division.
                            Rewards.RewardSet rewards = QuickplayRewards.Get(division.divisionIndex, QuickplayItem.Difficulty.Easy);
                            AddTrackItem(trackNumber, track, trackBackground, rewards, GameSystem.GameMode.Career);

                            trackBackground += 1;
                        }

                        trackNumber++;
                    }
                }
            }
            else if (desiredItem is MissionItem)
            {
                MissionItem mission = desiredItem as MissionItem;
                if (mission.isCompleted)
                {
                    Rewards.RewardSet rewards = null;

                    // Rewards come from the first requirement that is a DivisionItem. If there is
                    // none, rewards stay null.
                    bool hasRequirementIds = mission.requirementIds != null && mission.requirementIds.Length > 0;
                    if (hasRequirementIds)
                    {
                        foreach (string requirementId in mission.requirementIds)
                        {
                            MainMenuItem requirementItem = MonoSingleton<MainMenuItemList>.instance.GetItem(requirementId);
                            if (requirementItem is DivisionItem)
                            {                                
                                rewards = QuickplayRewards.Get(((DivisionItem)requirementItem).division.divisionIndex, QuickplayItem.Difficulty.Easy);
                                break;
                            }
                        }
                    }

                    DivisionItem divisionItem = MonoSingleton<MainMenuItemList>.instance.GetItem(mission.divisionItemId) as DivisionItem;
                    if (divisionItem != null)
                    {                        
                        string missionTitle = divisionItem.title;
                        // The division title row is added only once. List Contains compares
                        // strings by value, so a mission after its division's own title row adds
                        // no second one.
                        if (!allItems.Contains(missionTitle))
                        {                           
                            AddTitleItem(missionTitle);
                        }
                    }

                    AddTrackItem(trackNumber, mission.mission.trackDesc, trackBackground, rewards, GameSystem.GameMode.Mission);

                    trackBackground += 1;
                }
                
                trackNumber++;
            }
            else if (desiredItem is BossItem)
            {
                BossItem boss = desiredItem as BossItem;
                // Pro bosses are skipped without advancing trackNumber.
                if (boss.isProBoss)
                {
                    continue;
                }

                if (boss.isCompleted)
                {
                    Rewards.RewardSet rewards = null;

                    bool hasRequirementIds = boss.requirementIds != null && boss.requirementIds.Length > 0;
                    if (hasRequirementIds)
                    {
                        foreach (string requirementId in boss.requirementIds)
                        {
                            MainMenuItem requirementItem = MonoSingleton<MainMenuItemList>.instance.GetItem(requirementId);
                            if (requirementItem is DivisionItem)
                            {
                                int divisionIndex = ((DivisionItem)requirementItem).division.divisionIndex;
                                rewards = QuickplayRewards.Get(divisionIndex, QuickplayItem.Difficulty.Easy);
                                break;
                            }
                        }
                    }

                    AddTrackItem(trackNumber, boss.trackDesc, trackBackground, rewards, GameSystem.GameMode.Career);

                    trackBackground += 1;
                }

                trackNumber++;
            }
        }
    }

    /// <summary>
    /// Adds the premium header, the countdown sentinel row, and then one row per unlocked week,
    /// newest first. The background index is the loop index, so skipped weeks still use up one.
    /// Example: weeks [1,2,3,4] with current week 3 skip 4 and give week 3 background 1, week 2
    /// background 2 and week 1 background 3.
    /// </summary>
    void InitPremiumTracks()
    {
        AddTitle(Language.GetTranslatedText("MENU_MAIN_PREMIUMTRACKSCARD_TITLE"));

        allItems.Add("PremiumNewTrackItem");

        PremiumTracksManager ptm = PremiumTracksManager.instance;

        // Unlocking runs before unlockedWeeks is read, so weeks granted by the subscription are
        // listed in this build.
        ptm.UnlockWeeksFromPremiumSubscription();

        List<int> unlockedWeeks = ptm.unlockedWeeks;
        int currentBonusTrackWeek = Premium.currentBonusTrackWeek;

        for (int i = 0; i < unlockedWeeks.Count; i++)
        {
            int selectedWeek = unlockedWeeks[unlockedWeeks.Count - 1 - i];

            // Don't add a track which hasn't yet been released
            if (selectedWeek > currentBonusTrackWeek)
            {
                continue; 
            }

            AddPremiumTrackItem(selectedWeek, i);
        }
    }

    public override void OnExit()
    {
        SaveScrollPosition();
    }

    public override void StashSave()
    {
        SaveScrollPosition();

        stashedIsPremiumTracks = isPremiumTracks;
    }

    public override void StashRestore()
    {
        Init(stashedIsPremiumTracks);
    }

    /// <summary>
    /// Each mode keeps its own saved position, so switching between career and premium lists does
    /// not share scroll state.
    /// </summary>
    InfiniteScroll.ScrollPosition? LoadScrollPosition()
    {
        if (isPremiumTracks)
        {
            return GamePrefs.premiumTracksScrollPosition;
        }

        return GamePrefs.timeAttackScrollPosition;
    }

    void SaveScrollPosition()
    {            
        if(isPremiumTracks)
        {
            GamePrefs.premiumTracksScrollPosition = infiniteScroll.scrollPosition;
        }
        else
        {
            GamePrefs.timeAttackScrollPosition = infiniteScroll.scrollPosition;
        }

        GamePrefs.Save();
    }

    protected override void Update()
    {
        base.Update();
            
        UpdateTitle();
        UpdatePremiumTracks();
    }

    /// <summary>
    /// Converts the top visible row and the panel's clip offset into a pixel position. It then
    /// picks the last title whose scrollPosition is below it, and falls back to the first title.
    /// Example: cellHeight 100, a title at row 3 (350), top row 4 and clip offset 0 give 400, so
    /// that title is shown.
    /// </summary>
    void UpdateTitle()
    {
        int firstVisibleStackIndex = infiniteScroll.topItemIndex;
        float stackHeight = infiniteScroll.cellHeight;
        float clippingOffset = infiniteScroll.scrollView.panel.clipOffset.y;
        float scrollPosition = firstVisibleStackIndex * stackHeight - clippingOffset;

        Title firstTitle = titles[0];
        Title title = firstTitle;

        for (int i = 1; i < titles.Count; i++)
        {
            if (titles[i].scrollPosition < scrollPosition)
            {
                title = titles[i];
            }
        }

        ChangeTitle(title.text);
    }

    void AddTitle(string text)
    {
        Title title = new Title();
        title.text = text;

        // The position is taken at the middle of the row about to be added at index
        // allItems.Count. The header therefore switches once half of that row has scrolled past.
        float halfABlockHeight = infiniteScroll.cellHeight/2;
        title.scrollPosition = infiniteScroll.cellHeight * allItems.Count + halfABlockHeight;

        titles.Add(title);
    }

    void AddTitleItem(string text)
    {
        // The title is recorded before the row is added, so its position is the middle of its own
        // row.
        AddTitle(text);

        allItems.Add(text);
    }

    void AddTrackItem(int trackNumber, TrackDescriptor trackDescriptor, int backgroundIndex, Rewards.RewardSet rewards, GameSystem.GameMode gameMode)
    {
        TrackItem.TrackInfo trackInfo = new TrackItem.TrackInfo();
        trackInfo.trackDesc = trackDescriptor;
        trackInfo.trackNumber = trackNumber;
        trackInfo.backgroundIndex = backgroundIndex;
        trackInfo.rewards = rewards;
        trackInfo.gameMode = gameMode;
        allItems.Add(trackInfo);

        // Counts rows added as tracks; UpdatePremiumTracks compares this with the manager's
        // available week count.
        numTracks++; 
    }

    void AddPremiumTrackItem(int week, int backgroundIndex)
    {
        TrackItem.TrackInfo trackInfo = new TrackItem.TrackInfo();
        trackInfo.premiumWeek = week;
        trackInfo.trackNumber = week;
        trackInfo.backgroundIndex = backgroundIndex;

        allItems.Add(trackInfo);

        numTracks++;
    }

    void ChangeTitle(string newTitle)
    {
        if (currentTitle == newTitle)
        { 
            return;
        }

        // The first title is set at once with no fade.
        if (currentTitle == null)
        {
            divisionTitleLabel.text = newTitle;
            currentTitle = newTitle;

            return;
        }

        currentTitle = newTitle;

        // Restarts the tween from the beginning and swaps the text only when the forward play
        // finishes. Clearing onFinished before playing in reverse stops the reverse finish from
        // running this handler again.
        titleTween.PlayForward();
        titleTween.ResetToBeginning();
        titleTween.SetOnFinished(() =>
        {
            divisionTitleLabel.text = newTitle;
            titleTween.onFinished.Clear();
            titleTween.PlayReverse();
        });
    }

    public void OnToggleRockets()
    {
        // UIToggle.current is the toggle raising this event; only a real change in value updates
        // rows.
        if (useRockets != UIToggle.current.value)
        {
            useRockets = UIToggle.current.value;

            UpdateUseRockets();
        }
    }

    void UpdateUseRockets()
    {
        // Only rows currently showing a track are updated. Other rows pick up useRockets when the
        // populate delegate initialises them.
        ScrollItem[] trackItems = GetComponentsInChildren<ScrollItem>();
        for (int i = 0; i < trackItems.Length; i++)
        {
            ScrollItem item = trackItems[i];

            if (item.trackItemRoot.gameObject.activeSelf)
            {
                item.trackItemRoot.UpdateUseRockets(useRockets);
            }
        }
    }

    /// <summary>
    /// State for UpdatePremiumTracks. It checks one visible row every 0.1 s, tracks the index of
    /// the next row to check, and holds the count of track rows in allItems.
    /// </summary>
    float lastPremiumTrackUpdateTime;
    int trackUpdateIndex;
    int numTracks;

    void UpdatePremiumTracks()
    {
        if (!isPremiumTracks) { return; }

        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        PremiumTracksManager tracksManager = PremiumTracksManager.instance;

        // Nothing is rebuilt or polled during a menu transition.
        if (menuSystem.IsTransitioning())
        {
            return;
        }

        // When the number of available weeks differs from the listed tracks, a fresh premium menu
        // is built, inserted beneath this one and this one is popped. The list is rebuilt in
        // place.
        if (tracksManager.numAvailableWeeks != numTracks)
        {
            var timeAttackMenu = menuSystem.CreateMenu<TimeAttackMenu>("TimeAttackMenu");
            timeAttackMenu.Init(true);
            menuSystem.Insert(timeAttackMenu, menuSystem.Count - 1);
            menuSystem.Pop();
        }

        if (Time.realtimeSinceStartup >= lastPremiumTrackUpdateTime + 0.1f)
        {
            lastPremiumTrackUpdateTime = Time.realtimeSinceStartup;
            // The index is kept inside the visible range, which may have moved since the last
            // check.
            trackUpdateIndex = Mathf.Clamp(trackUpdateIndex, infiniteScroll.topItemIndex, infiniteScroll.bottomItemIndex);

            GameObject trackGameObject = infiniteScroll.GetItem(trackUpdateIndex);
            ScrollItem scrollItem = trackGameObject.GetComponentInChildren<ScrollItem>();
            TrackItem trackItem = scrollItem.trackItemRoot;

            if (trackItem.gameObject.activeSelf)
            {
                TrackItem.TrackInfo trackInfo = trackItem.trackInfo;

                // A premium row with no descriptor is filled in once its week's track has been
                // downloaded.
                if (trackInfo.trackDesc == null && tracksManager.HasDownloadedTrack(trackInfo.premiumWeek))
                {
                    trackItem.InitFromTrackDescriptor(useRockets);
                }
            }

            trackUpdateIndex++;

            // Wraps to the top visible row, so visible rows are checked in turn. With 5 visible
            // rows each is checked about every 0.5 s.
            if (trackUpdateIndex > infiniteScroll.bottomItemIndex)
            {
                trackUpdateIndex = infiniteScroll.topItemIndex;
            }
        }
    }
}
