/*
 * Drives the jam card on the main menu: it shows the round title, the quest status and the reward
 * button, and opens the jam menu when asked. Start sets the title from the cached jam round and
 * builds a cache listener. Update refreshes that cache each frame through the listener and polls
 * it, so a new round reaches the listener, which redraws the card and finishes any open request
 * left waiting. TryOpenJamMenu opens the menu at once, waits for the cache through
 * willOpenJamMenu, or starts a login flow that returns through OnJamLoginSuccess.
 * SetJamQuestStatus redraws from JamQuestManager whenever its quest date moves.
 */
using System;
using Drasania.Net;
using UnityEngine;

public class JamCard : MainMenuCard {
	public enum JamMode { Normal, Event }

	public JamItem jamItem;
	public LinkedScrollViewItem linkItem;
	public BoxCollider boxCollider;
	public TurboLabel openButtonLabel;
	public ParticleSystem collectGlowParticles;
	public GameObject questStatusRoot;
	public TurboLabel questStatusLabel;
	public TurboLabel timeToNextQuestLabel;

	/// <summary>
	/// long.MinValue means no round number is known yet, so Start keeps the plain title until a
	/// real round number replaces it.
	/// </summary>
	private long currentJamRoundNumber = long.MinValue;
	/// <summary>
	/// Starts at DateTime.MaxValue so the first real next-quest date counts as a change and fills
	/// the label at once.
	/// </summary>
	private Countdown questCountdown = new Countdown(DateTime.MaxValue);
	/// <summary>
	/// Kept because the open may finish later, from the cache listener; OpenJamMenu's push callback
	/// calls it once and then clears it.
	/// </summary>
	private Action<Menu> onJamMenuOpened;
	private TurboNetLoginFlow login = null;
	private FileCacheListener cachedJamRoundListener;

	/// <summary>
	/// True while an open request waits for a round refresh. The listener opens the menu when it
	/// sees the flag, and both the spinner's close delegate and OpenJamMenu clear it.
	/// </summary>
	private bool willOpenJamMenu = false;
	/// <summary>
	/// Quest date seen at the last redraw; Update compares it with JamQuestManager to know when to
	/// call UpdateState again.
	/// </summary>
	private DateTime cardQuestReceivedDate;

	private void Start () {
		SetJamQuestStatus();

		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		if (turboNet.IsAuthenticated()) {
			var cachedJamRound = turboNet.jamManager.cachedJamRound;
			JamRound jamRound = cachedJamRound.Get();
			if (jamRound != null) {
				currentJamRoundNumber = jamRound.roundNumber;
			}
		}
		if (currentJamRoundNumber != long.MinValue) {
			title.text = Language.GetTranslatedText("GENERAL_JAM_ROUND", currentJamRoundNumber);
		} else {
			title.text = Language.GetTranslatedText("GENERAL_JAM");
		}

		// A failed refresh is ignored and the card keeps its text. A changed round number
		// refreshes the quests, the status and the title. A waiting open request hides the spinner
		// and calls TryOpenJamMenu again, which now reads the refreshed round.
		cachedJamRoundListener = new FileCacheListener((fileStatus, status, errorMessage) => {
			if (status != FileCacheStatus.Success) {
				return;
			} else {
				JamRound jamRound = turboNet.jamManager.cachedJamRound.Get();
				if (jamRound != null) {
					long serverJamRoundNumber = jamRound.roundNumber;
					var quests = MonoSingleton<JamQuestManager>.instance;

					if (currentJamRoundNumber != serverJamRoundNumber) {
						currentJamRoundNumber = serverJamRoundNumber;
						quests.Refresh(jamRound);
						SetJamQuestStatus();
						title.text = Language.GetTranslatedText("GENERAL_JAM_ROUND", serverJamRoundNumber);
					}

					if (willOpenJamMenu) {
						ActivityPopup.Hide();
						TryOpenJamMenu(onJamMenuOpened);
					}
				}
			}
		});
	}

	/// <summary>
	/// Rebuilds the card text from JamQuestManager. For example, a signed-in player in a new round
	/// with a cash reward of 500 gets the glow, a get-reward button, the new-round line and the
	/// status root. A player with no new round and no quest sees only the countdown label.
	/// </summary>
	private void SetJamQuestStatus () {
		var turboNet = MonoSingleton<TurboNet>.instance;
		var quests = MonoSingleton<JamQuestManager>.instance;
		bool hasCurrentQuest = (quests.currentQuest != null);
		bool isNewJamRound = false;

		if (turboNet.IsAuthenticated()) {
			isNewJamRound = turboNet.jamManager.jamDivision.isNewJamRound;
			if (hasCurrentQuest) {
				timeToNextQuestLabel.text = quests.currentQuest.requirementDescription;
			}
		} else {
			// Signed-out players get an invitation line in place of the quest requirement.
			timeToNextQuestLabel.text = Language.GetTranslatedText("MENU_MAIN_JAMCARD_PLAYAGAINSTOTHERS");
		}

		int jamCash = quests.currentCashRewardForJamRound;
		if (isNewJamRound && jamCash > 0) {
			collectGlowParticles.gameObject.SetActive(true);
			openButtonLabel.text = Language.GetTranslatedText("MENU_MAIN_JAMCARD_GETREWARD", new Money(jamCash).turboLabelString);
		} else {
			collectGlowParticles.gameObject.SetActive(false);
			openButtonLabel.text = Language.GetTranslatedText("BUTTON_OPEN");
		}

		if (isNewJamRound) {
			questStatusLabel.text = Language.GetTranslatedText("MENU_MAIN_NEWJAMROUND");
		} else if (!quests.hasSeenCurrentQuest) {
			questStatusLabel.text = Language.GetTranslatedText("MENU_MAIN_NEWDAILYMISSION");
		} else {
			questStatusLabel.text = Language.GetTranslatedText("MENU_MAIN_COMPLETEYOURDAILYMISSION");
		}

		// The status root and the countdown label never show together, and both stay hidden while
		// the item is locked.
		bool showQuestStatus = isNewJamRound || hasCurrentQuest;
		questStatusRoot.SetActive(showQuestStatus && item.isUnlocked);
		timeToNextQuestLabel.gameObject.SetActive(!showQuestStatus && item.isUnlocked);


		cardQuestReceivedDate = quests.questReceivedDate;
	}

	/// <summary>
	/// Runs only for signed-in players without a current quest. The label is rebuilt only when the
	/// end time moves or questCountdown.Update returns true, not on every frame.
	/// </summary>
	private void UpdateTimeUntilNewQuest () {
		var turboNet = MonoSingleton<TurboNet>.instance;
		var quests = MonoSingleton<JamQuestManager>.instance;
		bool hasCurrentQuest = (quests.currentQuest != null);

		if (turboNet.IsAuthenticated() && !hasCurrentQuest) {
			DateTime nextQuestReceiveDate = quests.nextQuestReceiveDate;
			bool endTimeChanged = (nextQuestReceiveDate != questCountdown.endTime);
			if (endTimeChanged) {
				questCountdown.endTime = nextQuestReceiveDate;
			}

			if (endTimeChanged || questCountdown.Update(quests.questTimeNow)) {
				string countdownString = questCountdown.text;
				timeToNextQuestLabel.text = Language.GetTranslatedText("MENU_MAIN_JAMCARD_NEWQUESTTIME", countdownString);
			}
		}
	}

	public override void UpdateState () {
		base.UpdateState();

		jamItem.UpdateQuest();
		SetJamQuestStatus();
	}

	public void SetJamMode (JamMode mode) {
		
	}

	public void SetupEvent () {
	}

	void SetupEventJamSprite () {

	}

	public void OnClickJam () {
		if (!areInteractionsAllowed) {
			return;
		}

		TryOpenJamMenu(onJamMenuOpened);
	}

	/// <summary>
	/// Static so the login success delegate finds the card through the item list. With
	/// forceShowPermanentItems it uses the debug jam item instead, and it opens the menu only if
	/// that item is unlocked.
	/// </summary>
	private static void OnJamLoginSuccess (Action<Menu> onJamMenuOpened = null) {
		var mainMenuItem = MonoSingleton<MainMenuItemList>.instance.GetItem("jam");
		if (DebugSettings.instance.forceShowPermanentItems) {
			mainMenuItem = MonoSingleton<MainMenuItemList>.instance.GetItem("debug_jam");
		}

		var jamCard = (JamCard)mainMenuItem.card;

		if (mainMenuItem.isUnlocked) {
			jamCard.TryOpenJamMenu(onJamMenuOpened);
		}
	}

	public void TryOpenJamMenu (Action<Menu> onJamMenuOpened = null) {
		this.onJamMenuOpened = onJamMenuOpened;

		var turboNet = MonoSingleton<TurboNet>.instance;
		if (turboNet.IsAuthenticationIntact()) {
			var cachedJamRound = turboNet.jamManager.cachedJamRound;

			JamRound jamRound = cachedJamRound.Get();
			// A missing or closed round can't be shown, so a spinner appears and the cache is
			// refreshed through the listener. A closed round is marked out of date before that
			// refresh.
			if (jamRound == null || jamRound.isClosed) {
				ActivityPopup.Show(Language.GetTranslatedText("SPINNER_JAMCARD_CONTACTING_SERVER"), delegate {
					willOpenJamMenu = false;
				});

				if (jamRound != null && jamRound.isClosed) {
					cachedJamRound.MarkOutOfDate();
				}

				cachedJamRound.Refresh(cachedJamRoundListener);
				willOpenJamMenu = true;
			} else {
				OpenJamMenu();
			}
		} else {
			// Not authenticated: Update polls this flow, and on success OnJamLoginSuccess tries
			// again. The other two outcomes do nothing.
			login = new TurboNetLoginFlow(gameObject, "jam", delegate { OnJamLoginSuccess(onJamMenuOpened); }, delegate { }, delegate { });
			login.Start();
		}
	}

	/// <summary>
	/// Clears the waiting flag and calls jamItem.OnPlay. When an event exists, needs its intro and
	/// has all its data loaded, the intro is pushed first and showMenu runs on continue. The jam
	/// menu's push callback removes the intro and fires onJamMenuOpened once.
	/// </summary>
	private void OpenJamMenu () {
		willOpenJamMenu = false;

		jamItem.OnPlay();

		Action showMenu = delegate {
			var menuSystem = MonoSingleton<MenuSystem>.instance;

			var jamMenu = menuSystem.CreateMenu<JamMenu>();
			jamMenu.Init();

			menuSystem.Push((menu) => {
				menuSystem.Remove<JamEventIntro>();

				if (onJamMenuOpened != null) {
					onJamMenuOpened(menu);
					onJamMenuOpened = null;
				}
			}, jamMenu);
		};

		var jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
		var cachedJamEvent = jamEventManager.cachedCurrentEvent;
		JamEvent currentJamEvent = cachedJamEvent.Get();

		if (currentJamEvent != null && currentJamEvent.exists && JamEventIntro.IsMenuNeeded(currentJamEvent) && jamEventManager.IsAllEventDataLoaded(currentJamEvent)) {
			var intro = MonoSingleton<MenuSystem>.instance.CreateMenu<JamEventIntro>();
			intro.onContinue = showMenu;
			MonoSingleton<MenuSystem>.instance.Push(onJamMenuOpened, intro);
		} else {
			showMenu();
		}
	}

	/// <summary>
	/// While signed in, each frame refreshes the round through the listener, polls it, changes the
	/// quest when due, redraws when the quest date moved and ticks the countdown. The login flow is
	/// polled only while the menu system is not transitioning.
	/// </summary>
	private void Update () {
		var turboNet = MonoSingleton<TurboNet>.instance;
		if (turboNet.IsAuthenticated()) {
			turboNet.jamManager.cachedJamRound.Refresh(cachedJamRoundListener);

			if (cachedJamRoundListener != null) {
				cachedJamRoundListener.Poll();
			}

			var jamQuestManager = MonoSingleton<JamQuestManager>.instance;
			if (jamQuestManager.shouldChangeQuest) {
				jamQuestManager.Refresh(turboNet.jamManager.jamRound);
				UpdateState();
			}

			if (jamQuestManager.questReceivedDate != cardQuestReceivedDate) {
				UpdateState();
			}

			UpdateTimeUntilNewQuest();
		}

		if (!MonoSingleton<MenuSystem>.instance.IsTransitioning() && login != null) {
			login.Poll();
		}
	}

	/// <summary>
	/// Quest rewards are refreshed before UpdateState draws the card.
	/// </summary>
	public override void Setup (MainMenuItem item) {
		base.Setup(item);

		jamItem = item as JamItem;
		jamItem.UpdateQuest();

		UpdateState();

		SetJamMode(JamMode.Normal);
		SetupEvent();
	}
}
