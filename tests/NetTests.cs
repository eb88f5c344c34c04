using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Drasania.Net;
using UnityEngine;
using Xunit;

// The online jobs against the in-process server stand-in, through the game's own client code.
public class NetTests : OnlineTest
{
    public NetTests()
    {
        DebugSettings.instance.turbonetUrl = server.Url;
        Wallet.walletPath = null; // kept per process: found anew in this test's folder
        // The player's profile is kept per process: an earlier test's goes.
        PublicProfile.GetMe().Wipe();
    }


    static T Top<T>() where T : Popup
    {
        return PopupSystem.instance.Peek() as T;
    }

    // Plays the first scene on the server stand-in, with the Facebook Graph host on the Facebook
    // stand-in (as --local-server does), up to the main menu.
    void StartOnline()
    {
        LocalHosts.Map("graph.facebook.com", Prime31.FacebookGraph.Start(() => TurboNet.instance.facebookAppId));
        SceneContent.StartGame(() => DebugSettings.instance.turbonetUrl = server.Url);
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 3000));
    }

    // A new player signs in from the top bar's profile button with the given provider's button,
    // types a name, keeps the offered country (the United States) and picks its first state.
    static void SignInFromTopBar(string providerButton, string name)
    {
        TopBar.instance.SendMessage("OnClickProfile");
        Assert.True(Until(() => Top<LoginFlowFirst>() != null));
        Top<LoginFlowFirst>().SendMessage(providerButton);
        Assert.True(Until(() => Top<LoginFlowVerifyLogin>() != null));
        Top<LoginFlowVerifyLogin>().SendMessage("OnClickOk");

        Assert.True(Until(() => Top<LoginFlowNationAndName>() != null));
        var nameAndCountry = Top<LoginFlowNationAndName>();
        var input = nameAndCountry.GetComponentInChildren<UIInput>();
        input.isSelected = true;
        input.value = name;
        nameAndCountry.OnChanged();
        input.isSelected = false;
        nameAndCountry.OnClickRegionDropDownButton();
        nameAndCountry.GetComponentsInChildren<DropDownEntry>()[0].OnClickEntry();
        nameAndCountry.SendMessage("OnClickDone");

        // Back in the reloaded menu (its loading screen gone), the flow offers to link more accounts.
        Assert.True(Until(() => Top<LoginFlowAttach>() != null && !SceneLoader.isLoading, 20));
        Assert.Equal(name, TurboNet.instance.user.username);
        Assert.Equal("US", PublicProfile.GetMe().nation.id);
        Assert.Equal("alabama", PublicProfile.GetMe().region.id);
    }

    // From the attach popup, links the provider of that button to the signed-in account.
    static void AttachFromPopup<C>(string providerButton) where C : class, Credentials
    {
        var attach = Top<LoginFlowAttach>();
        attach.SendMessage(providerButton);
        Assert.True(Until(() => Top<MessagePopup>() != null));
        var question = Top<MessagePopup>();
        var yes = Array.Find(question.GetComponentsInChildren<MessagePopupButton>(), b => b.label.text == "Yes");
        question.SendMessage("OnClickButton", new MenuButton.ClickEvent(yes.arguments));
        Assert.True(Until(() => TurboNet.instance.user.IsLoggedIn<C>()));
        Assert.Same(attach, Top<LoginFlowAttach>());
    }

    // Whether the server signs the provider's id in to the account.
    bool ServerConnects(User user, string facebookId = null, string twitterId = null, string googlePlayId = null)
    {
        string found = null;
        bool answered = false;
        TurboNet.instance.IsConnected(null, facebookId, null, twitterId, null, googlePlayId, null, null, null,
            (userId, username) => { found = userId; answered = true; }, (status, message) => answered = true);
        Assert.True(Until(() => answered));
        return found == user.userId;
    }

    [Fact]
    public void GooglePlaySignInCreatesTheAccountWithTheChosenNameAndCountry()
    {
        StartOnline();
        SignInFromTopBar("OnClickVendorSpecific", "GoogleRider");
        Top<LoginFlowAttach>().SendMessage("OnClickDone");
        User user = TurboNet.instance.user;
        Assert.True(user.IsLoggedIn<GooglePlayCredentials>());
        Assert.True(ServerConnects(user, googlePlayId: user.GetCredentials<GooglePlayCredentials>().playerId));

        // The server now keeps the name for this account.
        bool? free = null;
        TurboNet.instance.IsUsernameAvailable(user.username, true, (suggestion, available) => free = available, (status, message) => { });
        Assert.True(Until(() => free != null));
        Assert.False(free);
    }

    [Fact]
    public void TwitterSignInCreatesTheAccountAndFacebookAttachesToIt()
    {
        StartOnline();
        SignInFromTopBar("OnClickTwitter", "TweetRider");
        AttachFromPopup<FacebookCredentials>("OnClickFacebook");
        User user = TurboNet.instance.user;
        Assert.True(user.IsLoggedIn<TwitterCredentials>());
        Assert.True(ServerConnects(user, twitterId: user.GetCredentials<TwitterCredentials>().twitterId));
        Assert.True(ServerConnects(user, facebookId: user.GetCredentials<FacebookCredentials>().appFacebookId));
    }

    [Fact]
    public void FacebookSignInCreatesTheAccountAndTwitterAttachesToIt()
    {
        StartOnline();
        SignInFromTopBar("OnClickFacebook", "BookRider");
        AttachFromPopup<TwitterCredentials>("OnClickTwitter");
        User user = TurboNet.instance.user;
        Assert.True(user.IsLoggedIn<FacebookCredentials>());
        Assert.True(ServerConnects(user, facebookId: user.GetCredentials<FacebookCredentials>().appFacebookId));
        Assert.True(ServerConnects(user, twitterId: user.GetCredentials<TwitterCredentials>().twitterId));
    }

    // After a Facebook or Twitter sign-in the game copies the provider's picture to the server; the
    // profile shows it and the player's flag.
    [Theory]
    [InlineData("OnClickFacebook")]
    [InlineData("OnClickTwitter")]
    public void ASocialSignInsPictureIsCopiedToTheServerAndTheProfileShowsItAndTheFlag(string providerButton)
    {
        AsANewProcess(); // pictures are kept by user id, which each test's server gives anew
        StartOnline();
        SignInFromTopBar(providerButton, "PictureRider");
        Top<LoginFlowAttach>().SendMessage("OnClickDone");
        Assert.True(Until(() => Top<PlayerProfilePopup>() != null && PrivateProfile.instance.hasChosenAvatar));
        var profile = Top<PlayerProfilePopup>();
        var flag = profile.countryFlag.GetComponent<UITexture>();
        Assert.True(Until(() => flag.enabled && flag.mainTexture != null));
        Assert.True(Until(() => profile.picture.mainTexture != null && profile.picture.mainTexture != AvatarManager.defaultAvatar));
    }

    [Fact]
    public void TheCrashScreensReportReachesTheServerWhichKeepsItsText()
    {
        StartOnline();
        Bailout.Bail(new InvalidOperationException("a fault to report"));
        Assert.True(Until(() => File.Exists(serverStateFile) && File.ReadAllText(serverStateFile).Contains("a fault to report")));
    }

    [Fact]
    public void TwoTutorialWinsPausedOnTheEndScreenAreKeptByARestart()
    {
        AsANewProcess();
        StartOnline();
        FrameLoop.Run(30); // its cards come in
        RaceTests.RideCareerRace();
        GameAchievements.ShareReplay(); // shared from the end screen, its reward paid
        EndScreenTools.ExitToMenu();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp && !SceneLoader.isLoading, 600));
        RaceTests.RideCareerRace();
        long xp = PublicProfile.GetMe().progression.experience;

        FrameLoop.Pause(true);
        AsANewProcess();
        StartOnline();
        Assert.Equal(2, Divisions.tutorial.CountCompletedTracks());
        Assert.Equal(60, Wallet.instance.GetBalance(Currency.Cash));
        Assert.Equal(xp, PublicProfile.GetMe().progression.experience);
        Assert.True(AchievementSystem.instance.allAchievements["share_a_replay"].isUnlocked);
    }

    [Fact]
    public void ARestartedPlayerIsStillSignedInUnderItsName()
    {
        SignInAndCloseTheProfile("Rider");
        FrameLoop.Pause(true);
        server.Stop();
        AsANewProcess();
        server.Start();
        StartOnline();
        Until(() => FrameLoop.frame > 600); // the sign-in and sync replies come in
        Assert.True(TurboNet.instance.IsAuthenticated());
        Assert.Equal("Rider", TurboNet.instance.user.username);
    }

    void SignInAndCloseTheProfile(string name)
    {
        StartOnline();
        SignInFromTopBar("OnClickVendorSpecific", name);
        Top<LoginFlowAttach>().SendMessage("OnClickDone");
        Assert.True(Until(() => Top<PlayerProfilePopup>() != null));
        Top<PlayerProfilePopup>().OnClickBack();
    }

    // A new Google Play player, signed in from the top bar, opens the jam from its main menu card
    // (the profile popup the top bar opens after the sign-in closed).
    JamCard SignInAndOpenJam()
    {
        SignInAndCloseTheProfile("JamRider");
        var card = (JamCard)MainMenuItemList.instance.GetItem("jam").card;
        card.TryOpenJamMenu();
        return card;
    }

    [Fact]
    public void TheServersJamEventIsIntroducedBeforeTheJamMenu()
    {
        SignInAndOpenJam();
        // The event of stubs/Server/Content/jam-event.json, with its logo from the event's atlas.
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamEventIntro));
        var intro = (JamEventIntro)MenuSystem.instance.Peek();
        FrameLoop.Run(2);
        var labels = Array.ConvertAll(intro.GetComponentsInChildren<TurboLabel>(), l => l.text);
        Assert.Contains("Stand-in Jam", labels);
        Assert.Contains(intro.GetComponentsInChildren<UISprite>(), s => s.spriteName == "jam_logo" && s.atlas != null);

        intro.SendMessage("OnClickContinue");
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamMenu));
    }

    [Fact]
    public void WhenAShortJamRoundEndsTheRoundResultsShowAndTheDivisionMoves()
    {
        server.JamRoundLength = TimeSpan.FromSeconds(8);
        // Signed in early in a round, so that the score goes in before the round the division started from ends.
        while ((DateTime.UtcNow - LocalServer.GameServer.jamEpoch).Ticks % server.JamRoundLength.Ticks > TimeSpan.TicksPerSecond) Thread.Sleep(20);
        var card = SignInAndOpenJam();
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamEventIntro));
        MenuSystem.instance.Peek().SendMessage("OnClickContinue");
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamMenu));

        // The round the division started from gets the player's overall time: the only one, so
        // the best, and the game's rule moves the player up one division from the lowest.
        var jam = TurboNet.instance.jamManager;
        Assert.True(Until(() => jam.jamDivision.boardId != null));
        Assert.Equal(JamDivision.NumDivisions, jam.jamDivision.division);
        var board = new BoardId(jam.jamDivision.boardId);
        var me = PublicProfile.GetMe();
        var task = TurboNet.instance.AddScore(board.GetBoardIdList(me), board.GetBoardNameList("Jam", me.nation, me.region),
            new RankedBoards(rankAllBoards: true), null, RaceTimeUtil.TimeToScore(95f).Value);
        Assert.True(Until(() => task.uploaded));

        // The round ends while the game runs; back on the main menu the jam card opens the next one.
        Assert.True(Until(() => jam.jamRound.isClosed, 15));
        MenuSystem.instance.Pop();
        Assert.True(Until(() => MenuSystem.instance.Peek() is MainMenu));
        card.TryOpenJamMenu();
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamEventIntro));
        MenuSystem.instance.Peek().SendMessage("OnClickContinue");

        Assert.True(Until(() => Top<JamStatsPopup>() != null));
        Assert.Equal(JamDivision.NumDivisions - 1, jam.jamDivision.division);
        Assert.Equal(JamDivision.NumDivisions, jam.jamDivision.previousDivision);
        FrameLoop.Step();
        Assert.Contains("#1/1", Array.ConvertAll(Top<JamStatsPopup>().GetComponentsInChildren<TurboLabel>(), l => l.text)); // the last round's rank
    }

    [Fact]
    public void AJamLevelRacedFromTheJamMenuWhileItsRoundEndsFinishesOnTheJamEndScreen()
    {
        var exceptions = new System.Collections.Generic.List<string>();
        Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception && GameSystem.hasInstance) exceptions.Add(message + "\n" + stack); };
        Application.logMessageReceived += onLog;
        server.JamRoundLength = TimeSpan.FromSeconds(6);
        SignInAndOpenJam();
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamEventIntro));
        MenuSystem.instance.Peek().SendMessage("OnClickContinue");
        Assert.True(Until(() => MenuSystem.instance.Peek() is JamMenu && ((JamMenu)MenuSystem.instance.Peek()).cards.Exists(c => c is JamCardTrack)));

        // The first level's card plays it (its track is downloaded first); the round ends while the
        // bike waits at the start, then it rides to the finish with Space held.
        var round = TurboNet.instance.jamManager.jamRound;
        ((JamMenu)MenuSystem.instance.Peek()).GetTrackCard(0).SendMessage("OnClickPlay");
        Assert.True(Until(() => GameSystem.hasInstance && GameSystem.instance.isLevelLoaded && !SceneLoader.isLoading, 30));
        Assert.Equal(GameSystem.GameMode.Jam, GameSystem.instance.gameMode);
        Assert.True(Until(() => round.isClosed));
        Input.SetKey(KeyCode.Space, true);
        Assert.True(Until(() => LogicSystem.instance.isLevelFinished && MenuSystem.instance.Peek() is EndScreenMenu, 30));
        Input.SetKey(KeyCode.Space, false);
        FrameLoop.Run(30);
        Application.logMessageReceived -= onLog;

        Assert.True(UnityEngine.Object.FindObjectOfType<JamEndScreen>().gameObject.activeInHierarchy);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheServersGameEventShowsAndHidesWhatItsCategoryMarks()
    {
        StartOnline();
        // Menu content marked for the event's category (stubs/Server/Content/game-events.json).
        var shown = new GameObject("EventBanner").AddComponent<GameEventShowObject>();
        shown.category = "stand-in";
        var hidden = new GameObject("UsualBanner").AddComponent<GameEventHideObject>();
        hidden.category = "stand-in";
        FrameLoop.Step();
        Assert.True(Until(() => shown.target.activeSelf && !hidden.target.activeSelf));
    }

    // The signed-in player's new best time on the track's world board, uploaded with a replay of bytes 7, 1, 2.
    static void AddScore(BoardId track, float time)
    {
        var ranked = new RankedBoards(rankAllBoards: false);
        ranked.SetBoardRanked(track.id, true);
        string replay = Path.Combine(Application.temporaryCachePath, "run.replay");
        File.WriteAllBytes(replay, new byte[] { 7, 1, 2 });

        var task = TurboNet.instance.AddScore(track.GetBoardIdList(null, null), track.GetBoardNameList("Track", null, null),
            ranked, replay, RaceTimeUtil.TimeToScore(time).Value);
        Assert.True(Until(() => task.uploaded));
    }

    [Fact]
    public void ANewBestTimeIsSubmittedWithItsReplayAndReadBackFromTheWorldLeaderboard()
    {
        User me = SignIn();
        var track = new BoardId("track-7");
        AddScore(track, 41.25f);

        Leaderboard board = null;
        byte[] blob = null;
        var client = TurboNet.instance.InstantiateClient();
        client.GetLeaderboard(track.id, page => board = page, (status, message) => { });
        client.GetHighscoreBlob(track.id, me.userId, bytes => blob = bytes, message => { });
        Assert.True(Until(() => { client.Poll(); return board != null && blob != null; }));
        Assert.Equal(41.25f, RaceTimeUtil.ScoreToTime(board.GetScore(me.userId).score));
        Assert.Equal(1, board.getBestRank(me.userId));
        Assert.Equal(new byte[] { 7, 1, 2 }, blob);
    }

    [Fact]
    public void ATracksLeaderboardListsARowForEachPlayersTime()
    {
        StartOnline();
        Assert.NotNull(TurboNet.instance);
        FrameLoop.Run(2); // the game's client starts before the players sign in
        // Three players' times, each better than the one before (the device keeps only an improvement).
        var track = Divisions.tutorial.tracks[0];
        var players = new[] { "Ann", "Bob", "Cid" }.Select((name, i) => { var user = SignIn(name, name); AddScore(track.boardId, 42 - i); return user.userId; }).Reverse().ToArray();

        // As a Time Attack row's leaderboard button opens it.
        var popup = PopupSystem.instance.CreatePopup<LeaderboardPopup>();
        popup.Init(track, false, true);
        PopupSystem.instance.Push(popup);
        Assert.True(Until(() => popup.GetComponentsInChildren<LeaderboardItem>().Length == 3));
        Assert.Equal(players, popup.GetComponentsInChildren<LeaderboardItem>().Select(row => row.userId));
    }

    [Fact]
    public void AServerReplyBringsTheClientClockInStep()
    {
        // The offset kept from an earlier run is three hours off.
        TimeUtil.SyncServerTime(TimeUtil.DateTimeToServerMillis(DateTime.UtcNow.AddHours(-3)));
        long serverMillis = 0;
        var client = TurboNet.instance.InstantiateClient();
        client.GetServerTime(millis => serverMillis = millis);
        Assert.True(Until(() => { client.Poll(); return serverMillis != 0; }));

        var serverNow = TimeUtil.ServerMillisToDateTime(serverMillis);
        Assert.True((TimeUtil.serverTimeIfAvailable - serverNow).Duration() < TimeSpan.FromSeconds(2));
        Assert.True((TimeUtil.serverTimeAccurate.Value - serverNow).Duration() < TimeSpan.FromSeconds(2));
    }

    // A synced variable set and uploaded by the synchronizer, which saves it once the server took it.
    static TurboVariables UploadBestTrick()
    {
        var variables = TurboVariables.instance;
        variables.SetPersistentVariable("bestTrick", 7);
        variables.SaveIfDirty();
        File.Delete(variables.pathStoreFile);
        Synchronizer.instance.SynchronizeNow();
        Assert.True(Until(() => File.Exists(variables.pathStoreFile)));
        return variables;
    }

    [Fact]
    public void SyncedUserDataIsUploadedAndDownloadedAgainWithNothingLeftToUpload()
    {
        SignIn();
        var variables = UploadBestTrick();
        // The synchronizer saves what it uploaded once the server took it; that save must not
        // flag it for another upload (nor must saving what was downloaded).
        Assert.False(variables.needsUpload);

        variables.RemovePersistentVariable("bestTrick");
        bool downloaded = false;
        Synchronizer.instance.DownloadUserData(onSuccess: () => downloaded = true);
        Assert.True(Until(() => downloaded));
        Assert.Equal(7, variables.GetPersistentVariable<int>("bestTrick"));
        Assert.False(variables.needsUpload);
    }

    [Fact]
    public void AChangeWhoseUploadFailsIsLeftToUploadAgain()
    {
        SignIn();
        var variables = TurboVariables.instance;
        variables.SetPersistentVariable("bestTrick", 7);
        variables.SaveIfDirty();
        server.Stop();
        Synchronizer.instance.SynchronizeNow();
        Assert.False(variables.needsUpload);
        Assert.True(Until(() => variables.needsUpload));
    }

    [Fact]
    public void AFailedRequestIsRetriedWhileTheGooglePlaySessionLastsElseTheAccountLogsInAgain()
    {
        User me = SignIn();
        var client = TurboNet.instance.InstantiateAuthenticatedClient();
        server.Stop();
        ResponseStatus? failure = null;
        client.GetUserData(me.userId, new string[0], data => { }, (status, message) => failure = status);
        Assert.True(Until(() => { client.Poll(); return failure != null; }));
        Assert.Equal(ResponseStatus.WWW_ERROR, failure);

        Assert.Equal(FailureAction.Retry, TurboNet.instance.HandleFailure(failure.Value));
        Assert.True(TurboNet.instance.IsAuthenticated());

        // The Google Play session lapsed: its link goes, and with it the account's last way to sign in.
        GameService.Binding.Logout();
        Assert.Equal(FailureAction.LoginAgain, TurboNet.instance.HandleFailure(failure.Value));
        Assert.False(TurboNet.instance.IsAuthenticated());
    }

    // Another device took the account's session: its user data, downloaded, is offered on the main
    // menu once its stack is at rest, and applied when the player accepts.
    [Fact]
    public void UserDataDownloadedFromAnotherDeviceIsAppliedOnTheMainMenu()
    {
        StartOnline();
        SignIn();
        var variables = UploadBestTrick();
        variables.RemovePersistentVariable("bestTrick");

        Synchronizer.instance.GotSessionFromServer("another-device", 12345);
        Assert.True(Until(() => Top<DownloadedProgressPopup>() != null));
        UICamera.Notify(Top<DownloadedProgressPopup>().okButton.gameObject, "OnClick", null);
        Assert.True(Until(() => !SceneLoader.isLoading && IsMainMenuUp));
        Assert.Equal(7, variables.GetPersistentVariable<int>("bestTrick"));
    }

    // For a player who has not signed in: the starter pack, premium and restore each reach the
    // store and come back unpaid with the game's own message.
    [Fact]
    public void StarterPackPremiumAndRestoreComeBackUnpaidFromTheStore()
    {
        AsANewProcess();
        StartOnline();
        Assert.True(Until(() => TimeUtil.serverTimeAccurate != null && Purchases.instance.isInitialized));

        StarterPackPopup.Show(RealMoneyItems.starterPackRegular).SendMessage("OnClickBuy", new MenuButton.ClickEvent(new System.Collections.Generic.List<string>()));
        Assert.Equal(Language.GetTranslatedText("PURCHASES_ERROR_TITLE"), Top<MessagePopup>().message);
        PremiumPopup.Show().SendMessage("OnClickSubscribe");
        Assert.Equal(Language.GetTranslatedText("PURCHASES_ERROR_DECLINED"), Top<MessagePopup>().message);
        Purchases.instance.RestorePurchases(); // what the options menu's restore button does
        Assert.Equal(Language.GetTranslatedText("PURCHASES_RESTORE_PURCHASES_BACKGROUND"), Top<MessagePopup>().message);

        Assert.False(Wallet.instance.OwnsItem(RealMoneyItems.starterPackRegular.itemId));
        Assert.Equal(0, Wallet.instance.GetNumberOfSubscriptionPeriods("premium"));
        Assert.Equal(0, Wallet.instance.realMoneyPurchases);
    }
}
