/*
 * Shows one row of a jam round's stats, standing for either a single level or the whole round when
 * no level is given. Init picks the board id from the leaderboard index and the current player's
 * nation and region, and labels the row. A replay click chains three downloads: the top scores,
 * then the level's track, then the replays handed to LeaderboardPanel.WatchOrPlay. Each downloader
 * lives in a field that Update polls every frame, and CancelDownload clears all three fields,
 * which ends the polling. A leaderboard click opens a combined popup for the round or a per-level
 * popup.
 */
using System.Collections.Generic;
using Drasania.Net;

public class JamStatsTrack : ClickTarget
{
	[UnityEngine.SerializeField]
	private TurboLabel trackName;

	[UnityEngine.SerializeField]
	private PopupButton replayButton;

	private JamRound jamRound;
	private JamRound.Level level;
	private int leaderboardIndex;
	private string boardId;
	private LeaderboardManager.CachedLeaderboard leaderboardDownloader;
	private ReplayDownloader replayDownloader;

	private TrackDownloader trackDownloader;

	/// <summary>
	/// A null level means the row covers the whole round; Init hides the replay button then, so the
	/// replay path always has a level.
	/// </summary>
	private bool isOverall
	{
		get { return level == null; }
	}

	public void Init(JamRound jamRound, JamRound.Level level, int leaderboardIndex)
	{
		this.jamRound = jamRound;
		this.level = level;
		this.leaderboardIndex = leaderboardIndex;

		PublicProfile me = PublicProfile.GetMe();
		Nation myNation = me.nation;
		Region myRegion = me.region;

		// Indexes 0 and 3 use the same plain board id; only OnClickReplay tells them apart,
		// fetching a friend board for 3. Any other index leaves boardId as it was.
		switch (leaderboardIndex)
		{
			case 0:
				boardId = isOverall ? jamRound.boardId.id : level.boardId.id;
				break;
			case 1:
				boardId = isOverall ? jamRound.boardId.GetNationalId(myNation) : level.boardId.GetNationalId(myNation);
				break;
			case 2:
				boardId = isOverall ? jamRound.boardId.GetRegionalId(myNation, myRegion) : level.boardId.GetRegionalId(myNation, myRegion);
				break;
			case 3:
				boardId = isOverall ? jamRound.boardId.id : level.boardId.id;
				break;
		}
		// The same text is stored in name and shown on the label: the translated overall title, or
		// the level's own name.
		name = isOverall ? Language.GetTranslatedText("GENERAL_JAM_OVERALL") : level.name;

		trackName.text = name;
		replayButton.gameObject.SetActive(!isOverall);
	}

	private void OnClickReplay()
	{
		TurboNet net = MonoSingleton<TurboNet>.instance;
		// Index 3 asks for the friend leaderboard; every other index asks for the world board
		// under the id chosen in Init.
		if(leaderboardIndex == 3)
		{
			leaderboardDownloader = net.leaderboardManager.FetchFriendLeaderboard(boardId, false);
		}
		else
		{
			leaderboardDownloader = net.leaderboardManager.FetchWorldLeaderboard(boardId, true);
		}

		// Cancelling the activity popup calls CancelDownload, so Update stops polling whichever
		// downloader is active.
		ActivityPopup.Show(Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADING_TOP"), CancelDownload);

		this.leaderboardDownloader.onUpdate = (Leaderboard leaderboard) =>
		{
			JamMenu jamMenu = GetJamMenu();

			// With no JamMenu on top of the menu stack, the handler returns early, and the
			// downloader field stays set.
			if (jamMenu == null)
			{
				return;
			}

			CachedJamEvent cachedJamEvent = jamMenu.GetEvent(jamRound, false);

			GameSystemSettings gameSystemSettings = new GameSystemSettings();
			gameSystemSettings.isWatchingReplay = true;
			gameSystemSettings.shouldFollowTheFastestReplay = true;
			gameSystemSettings.evnt = (cachedJamEvent == null) ? null : cachedJamEvent.Get();

			LeaderboardItem.ItemType leaderboardItemType = LeaderboardItem.ItemType.OTHER;

			List<ReplayDownloader.OpponentScore> opponents = new List<ReplayDownloader.OpponentScore>();

			IEnumerator<Highscore> internalEnumerator = leaderboard.GetEnumerator();
			// At most the first four highscores become opponents: a board of ten entries yields
			// four, and an empty board yields none.
			for (int i=0; i<4 && internalEnumerator.MoveNext(); i++)
			{
				Highscore item = internalEnumerator.Current;
				Profile profile = new Profile(item);
				opponents.Add(new ReplayDownloader.OpponentScore(profile, item.score));
			}

			// With an empty board there is nothing to replay, so the popup closes, the downloaders
			// are dropped and an alert explains why.
			if (opponents.Count == 0)
			{
				ActivityPopup.Hide();
				CancelDownload();

				Alert.Show(Language.GetTranslatedText("ALERT_DOWNLOADING_TOP_EMPTY"));
				return;
			}

			// level is set here, because rows without a level never show the replay button.
			TrackDescriptor track = level.CreateTrackDescriptor();
			ActivityPopup.Show(Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGTRACK"), CancelDownload);

			trackDownloader = new TrackDownloader();

			trackDownloader.DownloadTrack(
				track: track,
				onSuccess: () =>
				{
					// Clearing the track downloader stops Update polling it; the new
					// replayDownloader below takes its place in Update.
					trackDownloader = null;

					ActivityPopup.Show(Language.GetTranslatedText("POPUP_ACTIVITY_DOWNLOADINGREPLAYS"), CancelDownload);

					replayDownloader = new ReplayDownloader();

					LeaderboardPanel.WatchOrPlay(
						replayDownloader: replayDownloader,
						track: track,
						boardId: boardId,
						opponents: opponents,
						type: leaderboardItemType,
						score: null,
						settings: gameSystemSettings
					);
				},
				onFail: (string errorMessage) =>
				{
					// A track failure closes the popup, reports the error text and drops every
					// downloader.
					ActivityPopup.Hide();
					Alert.ShowError(Language.GetTranslatedText("ALERT_DOWNLOAD_TRACK_FAILED"), errorMessage);

					CancelDownload();
				}
			);
		};

		// A leaderboard failure ends the chain before any track or replay download starts.
		this.leaderboardDownloader.onFail = (Drasania.Net.ResponseStatus status) =>
		{
			ActivityPopup.Hide();
			Alert.Show(Language.GetTranslatedText("ALERT_DOWNLOADING_TOP_FAILED"));

			CancelDownload();
		};
	}

	/// <summary>
	/// Returns the top menu only when it is a JamMenu, otherwise null; both click paths stop when
	/// it is null.
	/// </summary>
	JamMenu GetJamMenu()
	{
		Menu top = MonoSingleton<MenuSystem>.instance.Peek();

		if (top is JamMenu)
		{
			return (JamMenu)top;
		}

		return null;
	}

	private void OnClickLeaderboard()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;

		// For the overall row, the combined popup gets the round's board id and a translated round
		// title with the round number. A level row instead gets its track descriptor and the
		// cached jam event.
		if (isOverall)
		{
			bool wasClickedFromResultsPopup = true;
			LeaderboardPopup leaderboardPopup = popupSystem.CreatePopup<LeaderboardPopup>();
			leaderboardPopup.InitCombined(jamRound.boardId, Language.GetTranslatedText("GENERAL_JAM_ROUND", jamRound.roundNumber), wasClickedFromResultsPopup, leaderboardIndex);
			popupSystem.Push(leaderboardPopup);
		}
		else
		{
			bool wasClickedFromResultsPopup = false;
			bool isCurrentEvent = false;
			TrackDescriptor track = level.CreateTrackDescriptor();

			JamMenu jamMenu = GetJamMenu();

			if (jamMenu == null)
			{
				return;
			}

			CachedJamEvent cachedJamEvent = jamMenu.GetEvent(jamRound, isCurrentEvent);
			LeaderboardPopup leaderboardPopup = popupSystem.CreatePopup<LeaderboardPopup>();
			leaderboardPopup.Init(track, false, wasClickedFromResultsPopup, cachedJamEvent, leaderboardIndex);
			MonoSingleton<PopupSystem>.instance.Push(leaderboardPopup);
		}
	}

	/// <summary>
	/// Only drops the references, so Update has nothing left to poll.
	/// </summary>
	void CancelDownload()
	{
		leaderboardDownloader = null;
		trackDownloader = null;
		replayDownloader = null;
	}

	/// <summary>
	/// Advances whichever downloads are active; a null field is skipped.
	/// </summary>
	void Update()
	{
		if(leaderboardDownloader != null)
		{
			leaderboardDownloader.Poll();
		}

		if (trackDownloader != null)
		{
			trackDownloader.Poll();
		}

		if (replayDownloader != null)
		{
			replayDownloader.Poll();
		}
	}
}
