/*
 * Runs the overlay shown while a scene loads. InitLoadingScreen stores the loader arguments and
 * picks one of three layouts. Fade-to-black wins in the install-assets scene or when requested.
 * Versus is used when the race has opponents, and standard otherwise, showing the current or next
 * bike. Each layout reports a minimum display time through the init callback: standard and
 * fade-to-black report 0.25 seconds at once, while versus reports 3 seconds from Update once the
 * avatars arrive or a one-second wait runs out. FadeIn and FadeOut drive the "Active" bool of the
 * chosen layout's animator, and callers poll isAnimating, hasFadedIn and hasFadedOut.
 */
using System;
using UnityEngine;

public class LoadingScreen : MonoBehaviour
{
	public enum ScreenType
	{
		standard = 0,
		versus = 1,
		fadeToBlack = 2
	}

	[SerializeField]
	private UICamera camera;

	private ActiveAnimation activeFadeAnimation;

	[SerializeField]
	private GameObject standardRoot;

	[SerializeField]
	private Animator standardFadeAnimator;

	[SerializeField]
	private TurboLabel standardNextBikeTitleLabel;

	[SerializeField]
	private TurboLabel standardNextBikeNameLabel;

	[SerializeField]
	private TurboLabel requirementLabel;

	[SerializeField]
	private GameObject standardBikeRoot;

	[SerializeField]
	private GameObject standardProBikeIcon;

	[SerializeField]
	private MeshRenderer standardBikeRenderer;

	[SerializeField]
	private TurboLabel standardAdsLabel;

	[SerializeField]
	private GameObject versusRoot;

	[SerializeField]
	private Animator versusFadeAnimator;

	[SerializeField]
	private UITexture versusLeftProfilePicture;

	[SerializeField]
	private TurboLabel versusLeftNameLabel;

	[SerializeField]
	private TurboLabel versusLeftLevelLabel;

	[SerializeField]
	private SkinnedMeshRenderer versusLeftBikeRenderer;

	[SerializeField]
	private SkinnedMeshRenderer versusLeftRiderRenderer;

	[SerializeField]
	private UITexture versusRightProfilePicture;

	[SerializeField]
	private TurboLabel versusRightNameLabel;

	[SerializeField]
	private TurboLabel versusRightLevelLabel;

	[SerializeField]
	private SkinnedMeshRenderer versusRightBikeRenderer;

	[SerializeField]
	private SkinnedMeshRenderer versusRightRiderRenderer;

	[SerializeField]
	private TurboLabel versusAdsLabel;

	[SerializeField]
	private TurboLabel trackName;

	[SerializeField]
	private GameObject fadeToBlackRoot;

	[SerializeField]
	private Animator fadeToBlackAnimator;

	/// <summary>
	/// Selects the animator through fadeAnimator. Before the first InitLoadingScreen it defaults to
	/// standard, so Awake resets the standard animator.
	/// </summary>
	private ScreenType currentScreen;

	private AvatarManager avatarManager;

	private Action<float> onInitCompleteAction;

	private const float defaultMinLoadingTime = 0.25f;

	private const float versusMinLoadingTime = 3f;

	private const float fadeToBlackMinLoadingTime = 0.25f;

	private const float waitForAvatarTimeout = 1f;

	/// <summary>
	/// Accumulates frame time while waiting for versus avatars and is compared against one second
	/// in Update.
	/// </summary>
	private float waitForAvatarTime;

	/// <summary>
	/// Starts at 2 in InitVersusScreen and drops by one in each avatar callback.
	/// </summary>
	private int avatarsLoading;

	/// <summary>
	/// Set by InitVersusScreen and cleared once Update has fired the init callback, so that
	/// callback fires only once per versus init.
	/// </summary>
	private bool waitingForAvatars;

	private SceneLoader.Arguments arguments;

	private Animator fadeAnimator
	{
		get
		{
			switch (currentScreen)
			{
			case ScreenType.standard:
				return standardFadeAnimator;
			case ScreenType.versus:
				return versusFadeAnimator;
			case ScreenType.fadeToBlack:
				return fadeToBlackAnimator;
			default:
				return standardFadeAnimator;
			}
		}
	}

	public bool isAnimating
	{
		get
		{
			// This is true while the animator is uninitialized, mid-transition on layer 0, or
			// still playing its current state. A normalizedTime of 1 means one full pass of the
			// state.
			return !fadeAnimator.isInitialized || fadeAnimator.IsInTransition(0) || fadeAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f;
		}
	}

	public bool hasFadedIn
	{
		get
		{
			// During a transition the current state is still the previous one, so this turns true
			// only after the "Loading Screen In" state itself has played through.
			return fadeAnimator.GetCurrentAnimatorStateInfo(0).IsName("Loading Screen In") && fadeAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
		}
	}

	public bool hasFadedOut
	{
		get
		{
			return fadeAnimator.GetCurrentAnimatorStateInfo(0).IsName("Loading Screen Out") && fadeAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
		}
	}

	public void SetEnableTouches(bool enabled)
	{
		// The flag is inverted: passing true disables this screen's UICamera, and false enables
		// it.
		camera.enabled = !enabled;
	}

	public void FadeIn()
	{
		// Both fades activate the camera object because Reset deactivates it.
		camera.gameObject.SetActive(true);
		fadeAnimator.SetBool("Active", true);
		if (Platform.isTablet)
		{
			// On tablets, both versus pictures are moved to local y -140 on each FadeIn.
			TransformUtil.SetLocalPositionY(versusLeftProfilePicture.transform, -140f);
			TransformUtil.SetLocalPositionY(versusRightProfilePicture.transform, -140f);
		}
		switch (currentScreen)
		{
		case ScreenType.standard:
			// Fade-to-black hides no label and plays no sound; only the standard and versus
			// layouts do.
			standardAdsLabel.gameObject.SetActive(false);
			GameSoundManager.instance.PlayLoadingScreenAppear();
			break;
		case ScreenType.versus:
			versusAdsLabel.gameObject.SetActive(false);
			GameSoundManager.instance.PlayLoadingScreenAppear();
			break;
		}
	}

	public void FadeOut()
	{
		camera.gameObject.SetActive(true);
		fadeAnimator.SetBool("Active", false);
		switch (currentScreen)
		{
		case ScreenType.standard:
			GameSoundManager.instance.PlayLoadingScreenDisappear();
			break;
		case ScreenType.versus:
			GameSoundManager.instance.PlayLoadingScreenDisappear();
			break;
		}
	}

	private void Awake()
	{
		Reset();
	}

	public void Reset()
	{
		// The animator is touched only once it is initialized. Play jumps layer 0 straight to
		// "Waiting" with Active cleared, and the camera object is deactivated either way.
		if (fadeAnimator.isInitialized)
		{
			fadeAnimator.SetBool("Active", false);
			fadeAnimator.Play("Waiting", 0);
		}
		camera.gameObject.SetActive(false);
	}

	public void InitLoadingScreen(string scene, SceneLoader.Arguments arguments, Action<float> onInitLoadingScreenCompleted)
	{
		this.arguments = arguments;
		onInitCompleteAction = onInitLoadingScreenCompleted;
		// All three roots are hidden first, so only the root the chosen Init method activates is
		// visible.
		standardRoot.SetActive(false);
		versusRoot.SetActive(false);
		fadeToBlackRoot.SetActive(false);
		// The arguments must be non-null here, since this line reads arguments.track directly.
		if (arguments.track == null)
		{
			trackName.text = string.Empty;
		}
		else
		{
			trackName.text = arguments.track.name;
		}
		// The order sets priority: fade-to-black, then versus, then standard.
		if (CanShowFadeToBlack())
		{
			currentScreen = ScreenType.fadeToBlack;
			InitFadeToBlackScreen();
		}
		else if (CanShowVersusScreen())
		{
			currentScreen = ScreenType.versus;
			InitVersusScreen();
		}
		else
		{
			currentScreen = ScreenType.standard;
			InitStandardScreen();
		}
	}

	private bool CanShowVersusScreen()
	{
		// A live race needs at least one opponent, and a replay needs at least two, because
		// InitVersusScreen reads entries 0 and 1. For example, a replay with one opponent fails
		// this test and falls back to standard.
		bool ghostRider = arguments.gameOpponents != null && arguments.gameSettings != null && ((!arguments.gameSettings.isWatchingReplay && arguments.gameOpponents.Length > 0) || arguments.gameOpponents.Length > 1);
		return arguments != null && arguments.gameSettings != null && !arguments.gameSettings.isTestingBackground && ghostRider;
	}

	private bool CanShowFadeToBlack()
	{
		return Scenes.IsCurrentScene(Scenes.installAssets) || arguments.fadeToBlack;
	}

	private void InitStandardScreen()
	{
		standardRoot.SetActive(true);
		// The next bike to buy is preferred, and the current bike is used when there is none. That
		// bike's skin styles the renderer.
		VirtualItems.VirtualBikeItem virtualBikeItem = MonoSingleton<VirtualItemList>.instance.nextBikePurchase ?? MonoSingleton<VirtualItemList>.instance.currentBike;
		VirtualItems.VirtualBikeCustomizeItem virtualBikeCustomizeItem = virtualBikeItem.skin;
		BikeAndRiderSkinner.SetBikeUISkin(standardBikeRenderer, virtualBikeItem.id, virtualBikeCustomizeItem.id);
		if (MonoSingleton<VirtualItemList>.instance.nextBikePurchase == null)
		{
			standardNextBikeTitleLabel.text = Language.GetTranslatedText("LOADINGSCREEN_YOUR_BIKE");
			requirementLabel.gameObject.SetActive(false);
		}
		else
		{
			standardNextBikeTitleLabel.text = Language.GetTranslatedText("LOADINGSCREEN_NEXT_BIKE");
			// UpdateUnlockedState refreshes isUnlocked before it is read below.
			virtualBikeItem.UpdateUnlockedState();
			if (virtualBikeItem.menuItemRequirements != null && virtualBikeItem.menuItemRequirements.Length > 0)
			{
				if (virtualBikeItem.isUnlocked)
				{
					requirementLabel.gameObject.SetActive(false);
				}
				else
				{
					// Only the first requirement id is looked up in MainMenuItemList to build the
					// unlock text.
					string text = virtualBikeItem.menuItemRequirements[0];
					MainMenuItem item = MonoSingleton<MainMenuItemList>.instance.GetItem(text);
					BossItem bossItem = item as BossItem;
					if (bossItem != null)
					{
						string translatedText = Language.GetTranslatedText(bossItem.boss.name);
						if (!bossItem.isCompleted)
						{
							requirementLabel.text = Language.GetTranslatedText("MENU_RIDERSHOP_UNLOCK_CRITERION_COMPLETE_BOSS", translatedText);
						}
					}
					else
					{
						requirementLabel.text = Language.GetTranslatedText("MENU_BIKESHOP_UNLOCK_CRITERION_COMPLETE_ITEM", item.title);
					}
					requirementLabel.gameObject.SetActive(true);
				}
			}
		}
		standardNextBikeNameLabel.text = Language.GetTranslatedText(virtualBikeItem.displayNameKey);
		standardBikeRoot.SetActive(true);
		// The pro icon shows when the displayed bike has its pro version unlocked.
		standardProBikeIcon.SetActive(virtualBikeItem.isProBikeUnlocked);
		if (onInitCompleteAction != null)
		{
			onInitCompleteAction(0.25f);
		}
	}

	private void InitFadeToBlackScreen()
	{
		fadeToBlackRoot.SetActive(true);
		if (onInitCompleteAction != null)
		{
			onInitCompleteAction(0.25f);
		}
	}

	private void InitVersusScreen()
	{
		versusRoot.SetActive(true);
		// Both pictures start as the default avatar until the downloads replace them.
		AvatarManager.SetPicture(AvatarManager.defaultAvatar, versusRightProfilePicture);
		AvatarManager.SetPicture(AvatarManager.defaultAvatar, versusLeftProfilePicture);
		Profile profile;
		Profile opponentProfile;
		// In a replay the left side shows the first recorded rider and the right side the second.
		// Otherwise the left side is the local player.
		if (arguments.gameSettings.isWatchingReplay)
		{
			profile = GetOpponentProfile(arguments.gameOpponents[0]);
			opponentProfile = GetOpponentProfile(arguments.gameOpponents[1]);
		}
		else
		{
			profile = PublicProfile.GetMe().ToProfile();
			opponentProfile = GetOpponentProfile(arguments.gameOpponents[0]);
		}
		versusLeftNameLabel.text = profile.name;
		versusLeftLevelLabel.text = profile.level.ToString();
		BikeAndRiderSkinner.SetBikeUISkin(versusLeftBikeRenderer, profile.bike.id, profile.bike.skinId);
		BikeAndRiderSkinner.SetRiderSkin(versusLeftRiderRenderer, profile.rider.id, profile.rider.skinId);
		versusRightNameLabel.text = opponentProfile.name;
		versusRightLevelLabel.text = opponentProfile.level.ToString();
		BikeAndRiderSkinner.SetBikeUISkin(versusRightBikeRenderer, opponentProfile.bike.id, opponentProfile.bike.skinId);
		BikeAndRiderSkinner.SetRiderSkin(versusRightRiderRenderer, opponentProfile.rider.id, opponentProfile.rider.skinId);
		avatarManager = new AvatarManager();
		// Retries are off. Update polls this manager every frame and drops it once it stops
		// downloading.
		avatarManager.isRetryEnabled = false;
		waitForAvatarTime = 0f;
		// One count each for the left and right avatars. Every callback decrements the count and
		// shows the default avatar when the texture is null.
		avatarsLoading = 2;
		waitingForAvatars = true;
		avatarManager.GetAvatar(profile, delegate(Avatar avatar)
		{
			avatarsLoading--;
			AvatarManager.SetPicture(avatar.texture ?? AvatarManager.defaultAvatar, versusLeftProfilePicture);
		});
		// The right picture uses the boss card when the active menu item is a boss and the
		// opponent has no user id. When a boss is being replayed, it uses the replayed boss
		// texture. Otherwise it downloads the opponent's avatar.
		BossItem bossItem = MainMenuItemList.activeMainMenuItem as BossItem;
		if (bossItem != null && string.IsNullOrEmpty(opponentProfile.userId))
		{
			versusRightProfilePicture.mainTexture = bossItem.boss.card.picture;
		}
		else if (string.IsNullOrEmpty(opponentProfile.userId) && GameSystemSettings.isReplayingBoss)
		{
			versusRightProfilePicture.mainTexture = BossEncyclopedia.GetBossTextureById(BossEncyclopedia.replayingBossId);
		}
		else
		{
			avatarManager.GetAvatar(opponentProfile, delegate(Avatar avatar)
			{
				avatarsLoading--;
				AvatarManager.SetPicture(avatar.texture ?? AvatarManager.defaultAvatar, versusRightProfilePicture);
			});
		}
	}

	private Profile GetOpponentProfile(OpponentDetails details)
	{
		Profile profile = details.profile;
		Replay replayData = new Replay();
		// The replay's level is used outside Career and Mission, and zip-file replays also exclude
		// Quickplay. For example, Quickplay from a zip gives false, and Quickplay from a plain
		// file gives true.
		bool useReplayLevel = arguments.gameMode != GameSystem.GameMode.Career && arguments.gameMode != GameSystem.GameMode.Mission;
		if (!string.IsNullOrEmpty(details.replayFilename))
		{
			if (!string.IsNullOrEmpty(details.replayZipFile))
			{
				replayData.LoadFromZipFile(details.replayZipFile, details.replayFilename);
				useReplayLevel &= arguments.gameMode != GameSystem.GameMode.Quickplay;
			}
			else
			{
				replayData.LoadFromFile(details.replayFilename);
			}
		}
		else if (details.stream != null)
		{
			replayData.LoadFromStream(details.stream);
			if (replayData != null && replayData.playerInformation != null)
			{
				profile = new Profile(replayData.playerInformation);
				if (!string.IsNullOrEmpty(details.name))
				{
					profile.name = details.name;
				}
				if (!string.IsNullOrEmpty(details.profile.userId))
				{
					profile.userId = details.profile.userId;
				}
			}
		}
		if (replayData != null)
		{
			// These steps fill only blanks: an empty name or user id, or a missing rider or bike,
			// is copied from the replay's player info.
			if (string.IsNullOrEmpty(profile.name))
			{
				profile.name = replayData.playerInformation.username;
			}
			if (string.IsNullOrEmpty(profile.userId))
			{
				profile.userId = replayData.playerInformation.userId;
			}
			if (profile.rider == null && replayData.playerInformation.rider != null)
			{
				profile.rider = replayData.playerInformation.rider;
			}
			if (profile.bike == null && replayData.playerInformation.bike != null)
			{
				profile.bike = replayData.playerInformation.bike;
			}
			if (useReplayLevel)
			{
				profile.level = replayData.playerInformation.level;
			}
		}
		profile.playerInfo.RepairMissingData();
		return profile;
	}

	private void Update()
	{
		if (avatarManager != null)
		{
			// Poll advances the downloads. Dropping the manager when it stops downloading ends the
			// polling.
			avatarManager.Poll();
			if (!avatarManager.isDownloading)
			{
				avatarManager = null;
			}
		}
		if (waitingForAvatars)
		{
			// The wait ends when both avatar callbacks have run or after one second of accumulated
			// frame time. For example, at 60 frames per second that is about 60 frames. The
			// 3-second minimum is then reported once.
			if (avatarsLoading == 0 || waitForAvatarTime >= 1f)
			{
				waitingForAvatars = false;
				if (onInitCompleteAction != null)
				{
					onInitCompleteAction(3f);
				}
			}
			else
			{
				waitForAvatarTime += Time.deltaTime;
			}
		}
	}
}
