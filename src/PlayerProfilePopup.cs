/*
 * Shows a player's profile: name, nation and region, jam division, bike with stats, rider, level
 * badge, follow state and, on one's own profile, premium time. Show takes one of three paths:
 * one's own profile from local data, a user found in a static cache of up to 25 entries, or a
 * network fetch behind an activity popup. The fetch path counts outstanding requests in
 * activeDownloads, and its onUpdate callback runs Init only once the profile is present, both
 * follow flags are known when logged in, and the count is back to zero. Init fills the UI and
 * records the user in the cache. Follow clicks use a client created on first use, which Update
 * polls, and write the result back into the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Drasania;
using Drasania.Net;

public class PlayerProfilePopup : Popup
{
	/// <summary>
	/// Last known profile and follow flags for one user id, reused by Show instead of fetching
	/// again.
	/// </summary>
	public class Cache
	{
		public PublicProfile publicProfile;
		public bool isFollowing;
		public bool isFollowingMe;
	}

	public Action onClickBack;
	public bool didModifyFollowing { get; private set; }
	public bool isInitialized { get; private set; }

	/// <summary>
	/// Both collections are static and shared by every popup. The queue keeps insertion order for
	/// eviction, so each key must be added to or removed from both together, as ClearCache and Init
	/// do.
	/// </summary>
	private static Dictionary<string, Cache> caches = new Dictionary<string, Cache>();
	private static Queue<string> cacheQueue = new Queue<string>();
	private AvatarManager avatarManager = new AvatarManager();
	private string userId;
	private PublicProfile publicProfile;
	/// <summary>
	/// Null means not yet fetched; the download helpers skip a flag that already has a value, and
	/// onUpdate waits on it when logged in.
	/// </summary>
	private bool? isFollowing;
	private bool? isFollowingMe;
	/// <summary>
	/// Raised once for each request sent and lowered once in either its success or failure
	/// callback; onUpdate waits for zero.
	/// </summary>
	private int activeDownloads = 0;

	public TurboLabel username;
	public UITexture picture;
	public TurboLabel jamDivision;
	public CountryFlag countryFlag;
	public TurboLabel country;
	public TurboLabel region;
	public TurboLabel followButtonLabel;
	public UIButton followButton;
	public GameObject followSpinner;
	public UIButton getPremiumButton;
	public GameObject premiumDays;
	public TurboLabel premiumDaysLabel;
	public TurboLabel bikeLabel;
	public GameObject proBikeRoot;
	public TurboLabel followsMe;
	public GameObject settingsButton;
	public Collider profileButton;
	public Collider countryButton;
	public Transform bikeAndRiderPosition;
	public SkinnedMeshRenderer bikeRenderer;
	public SkinnedMeshRenderer riderRenderer;
	public StatsPanel bikeStats;

	[SerializeField]
	private LevelBadge levelBadge;

	private float replayTime;

	/// <summary>
	/// Created on the first follow click and then reused; it is separate from the client that Show
	/// uses for fetching.
	/// </summary>
	private AuthenticatedClient client;

	const int maxCaches = 25;

	public static void ClearCache()
	{
		cacheQueue.Clear();
		caches.Clear();
	}

	public static PlayerProfilePopup Show(string userId, SharedSendToServerPopup activityPopup = null)
	{
		// Career opponents get no popup at all, and null is returned, so callers must allow for
		// that.
		if (CareerOpponent.IsAnyCareerOpponent(userId))
		{
			return null;
		}

		PlayerProfilePopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<PlayerProfilePopup>("PlayerProfilePopup");
		PublicProfile me = PublicProfile.GetMe();
		
		// One's own profile needs no network: the follow flags are simply false.
		if (userId == me.userId)
		{
			popup.publicProfile = me;
			popup.isFollowing = false;
			popup.isFollowingMe = false;
			popup.Init();
			MonoSingleton<PopupSystem>.instance.Push(popup);
		}
		else if (caches.ContainsKey(userId))
		{
			// On a cache hit, Init(Cache) still recomputes isFollowing from the current followings
			// list.
			Cache c = caches[userId];
			popup.Init(c);
			MonoSingleton<PopupSystem>.instance.Push(popup);
		}
		else
		{
			// The popup stays hidden until Init activates it, or is destroyed if the fetch is
			// cancelled.
			popup.gameObject.SetActive(false);


			#region networking concerns

			// When logged out the client is null, so only the public profile is fetched and both
			// follow flags stay null.
			AuthenticatedClient client = MonoSingleton<TurboNet>.instance.IsAuthenticated() ? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient() : null;

			activityPopup = activityPopup ?? new SharedSendToServerPopup();

			activityPopup.SetText(Language.GetTranslatedText("SPINNER_PLAYERPROFILE_FETCHINGINFORMATION"));
			// onTryAgain calls DownloadData again; each download skips values already set, so a retry
			// only refetches what is still missing.
			activityPopup.Show(
				onTryAgain: () => { DownloadData(popup, client, userId, activityPopup); },
				onCancel: () =>
				{
					MonoSingleton<TurboNet>.instance.StopPollingClient(client);
					GameObject.Destroy(popup.gameObject);
				},
				onUpdate: () =>
				{
					bool isAuthenticated = MonoSingleton<TurboNet>.instance.IsAuthenticated();

					// onUpdate may fire before every reply has arrived; each guard waits for a value
					// that this login state requires.
					if (popup.publicProfile == null) { return; } 
					if (isAuthenticated && !popup.isFollowing.HasValue) { return; }
					if (isAuthenticated && !popup.isFollowingMe.HasValue) { return; }

					if (popup.activeDownloads != 0) { return; }

					// isInitialized keeps repeated onUpdate calls from running Init twice, and the
					// transition check defers it while popups are animating.
					if (!popup.isInitialized && !MonoSingleton<PopupSystem>.instance.IsTransitioning())
					{						
						MonoSingleton<TurboNet>.instance.StopPollingClient(client);

						// DownloadPublicProfile clears userId before the request, so a null here
						// means the reply filled in nothing.
						if (popup.publicProfile.userId == null)
						{
							// user has not played game yet
							activityPopup.Hide();
							Alert.Show(Language.GetTranslatedText("ALERT_PLAYERPROFILEPOPUP_NOT_PLAYED_BMX2"));
						}
						else
						{							
							popup.Init();
							// The activity popup is swapped for the now-filled profile popup.
							activityPopup.Swap(popup);
						}
					}
				}
			);

			// Requests are queued before polling starts; their replies come back through the
			// polled client.
			DownloadData(popup, client, userId, activityPopup);
			MonoSingleton<TurboNet>.instance.PollClient(client);

			#endregion
		}

		return popup;
	}

	static void DownloadData(PlayerProfilePopup popup, AuthenticatedClient client, string userId, SharedSendToServerPopup activityPopup)
	{
		// The count is not reset: each request decrements it once, so replies from an earlier
		// round still balance it.
		DownloadPublicProfile(popup, client, userId, activityPopup);

		// Follow queries need an authenticated client, so they are skipped when logged out.
		if (client != null)
		{
			DownloadIsFollowing(popup, client, userId, activityPopup);
			DownloadIsFollowingMe(popup, client, userId, activityPopup);
		}
	}

	static void DownloadPublicProfile(PlayerProfilePopup popup, AuthenticatedClient client, string userId, SharedSendToServerPopup activityPopup)
	{
		// A profile already held is not fetched again and the counter is left untouched, which
		// keeps retries balanced.
		if (popup.publicProfile != null) { return; }

		popup.activeDownloads++;

		if (client != null)
		{
			// GetUserData fills this object in place, and the success callback hands the same
			// object to the popup.
			PublicProfile pp = new PublicProfile();
			// userId is cleared so the onUpdate check can tell an empty reply from a filled one.
			pp.userId = null;

			client.GetUserData(
				userId,
				() =>
				{
					popup.activeDownloads--;
					popup.publicProfile = pp;
				},
				(status, msg) =>
				{
					popup.activeDownloads--;
					activityPopup.SetFailure();
				},
				pp
			);
		}
		else
		{
			// Logged-out path: the public profile is fetched through TurboNet with no
			// authenticated client.
			MonoSingleton<TurboNet>.instance.GetPublicProfile(
				userId,
				pp =>
				{
					popup.activeDownloads--;
					popup.publicProfile = pp;
				},
				(status, msg) =>
				{
					popup.activeDownloads--;
					activityPopup.SetFailure();
				}
			);
		}
	}

	static void DownloadIsFollowing(PlayerProfilePopup popup, AuthenticatedClient client, string userId, SharedSendToServerPopup activityPopup)
	{
		if (popup.isFollowing.HasValue) { return; }

		popup.activeDownloads++;

		client.IsFollowing(
			following =>
			{
				popup.activeDownloads--;
				// Only one user is asked about, so the first entry of the reply gives the flag.
				popup.isFollowing = following.First().Value;
			},
			(status, msg) =>
			{
				popup.activeDownloads--;
				activityPopup.SetFailure();
			},
			userId
		);
	}

	static void DownloadIsFollowingMe(PlayerProfilePopup popup, AuthenticatedClient client, string userId, SharedSendToServerPopup activityPopup)
	{
		if (popup.isFollowingMe.HasValue) { return; }

		popup.activeDownloads++;

		client.IsFollowingMe(
			following =>
			{
				popup.activeDownloads--;
				popup.isFollowingMe = following.First().Value;
			},
			(status, msg) =>
			{
				popup.activeDownloads--;
				activityPopup.SetFailure();
			},
			userId
		);
	}

	void Init(Cache c)
	{
		publicProfile = c.publicProfile;
		// isFollowing is recomputed from the local followings list, false when logged out, and
		// written back to the cache; isFollowingMe keeps its cached value.
		c.isFollowing = MonoSingleton<TurboNet>.instance.IsAuthenticated() && MonoSingleton<TurboNet>.instance.followings.followedUsers.Find(p => p.userId.Equals(publicProfile.userId)) != null;
		isFollowing = c.isFollowing;
		isFollowingMe = c.isFollowingMe;

		Init();
	}

	void Init()
	{
		gameObject.SetActive(true);

		VirtualItemList vil = MonoSingleton<VirtualItemList>.instance;

		// A missing bike or rider falls back to a new default instance, whose ids are then looked
		// up in the item list.
		PlayerInformation.Bike bike = publicProfile.bike ?? new PlayerInformation.Bike();
		VirtualItems.VirtualBikeItem vbi = vil.GetItem(bike.id) as VirtualItems.VirtualBikeItem;
		VirtualItems.VirtualBikeCustomizeItem vbs = vil.GetItem(bike.skinId) as VirtualItems.VirtualBikeCustomizeItem;
		SetBikeSkin(vbi, vbs, bikeRenderer);

		PlayerInformation.Rider rider = (publicProfile.rider == null) ? new PlayerInformation.Rider() : publicProfile.rider;
		VirtualItems.VirtualRiderItem vri = vil.GetItem(rider.id) as VirtualItems.VirtualRiderItem;
		VirtualItems.VirtualRiderCustomizeItem vrs = vil.GetItem(rider.skinId) as VirtualItems.VirtualRiderCustomizeItem;
		SetRiderSkin(vri, vrs, riderRenderer);	

		// Without stored stats, the bike's base pedal, pump and jump levels are shown.
		PlayerInformation.BikeStats ps = publicProfile.bikeStats ?? new PlayerInformation.BikeStats() {
			pedalUpgrades = vbi.pedal.baseLevel,
			pumpUpgrades = vbi.pump.baseLevel,
			jumpUpgrades = vbi.jump.baseLevel,
		};

		bikeStats.AnimateUpdate(vbi.id, ps);
		bikeLabel.text = vbi.displayName;
		proBikeRoot.SetActive(vbi.isProBikeUnlocked);

		userId = publicProfile.userId;

		username.text = string.Format("<size=+200>{0}</size>", publicProfile.name);
		string realName = string.Empty;
		// realName is filled by reference only for a friend, and then shown on a second line under
		// the user name.
		MonoSingleton<TurboNet>.instance.followManager.SetRealNameIfFriend(
			publicProfile.facebookId,
			publicProfile.twitterId,
			publicProfile.twitterHandle,
			ref realName
		);
		if (!string.IsNullOrEmpty(realName))
		{
			username.text += "\n" + realName;
		}
		// A division of zero or less shows "N/A".
		jamDivision.text = publicProfile.division > 0 ? publicProfile.division.ToString() : "N/A";
		SetNationAndRegionText(publicProfile.nation, publicProfile.region);

		countryFlag.nation = publicProfile.nation;

		PublicProfile me = PublicProfile.GetMe();
		bool isMyProfile = me.userId == userId;
		bool isNotLoggedIn = !MonoSingleton<TurboNet>.instance.IsAuthenticated();

		// When logged out, && keeps isFollowingMe.Value from being read, since the flag may be
		// null then.
		followsMe.gameObject.SetActive (!isNotLoggedIn && isFollowingMe.Value);
		followSpinner.SetActive(false);
		followButton.gameObject.SetActive(!isNotLoggedIn && !isMyProfile);
		UpdateFollowButton(false);
		// Settings are offered only on one's own profile and only outside a race.
		settingsButton.SetActive(isMyProfile && !GameSystem.hasInstance);
		profileButton.enabled = isMyProfile;
		countryButton.enabled = isMyProfile;

		levelBadge.SetLevel(publicProfile);

		// Only users not yet queued are added, and existing entries are neither refreshed nor
		// moved, so eviction follows first-insertion order. With 25 keys held, adding a 26th user
		// dequeues and removes the oldest. One's own profile is cached as well.
		if (!cacheQueue.Contains(userId))
		{
			if (cacheQueue.Count >= maxCaches)
			{
				string key = cacheQueue.Dequeue();
				caches.Remove(key);
			}

			Cache cache = new Cache();
			cache.publicProfile = publicProfile;
			cache.isFollowing = isFollowing.HasValue ? isFollowing.Value : false;
			cache.isFollowingMe = isFollowingMe.HasValue ? isFollowingMe.Value : false;
			caches.Add(userId, cache);
			cacheQueue.Enqueue(userId);
		}

		Resources.UnloadUnusedAssets();
		GC.Collect();

		Analytics analytics = MonoSingleton<Analytics>.instance;
		analytics.TrackSwrveEvent(isMyProfile ? "popup.player_profile.self.enter" : "popup.player_profile.other.enter");
		// Set last, so onUpdate's check only sees true after the UI is filled.
		isInitialized = true;
	}

	/// <summary>
	/// Premium state and the avatar are refreshed every time the popup is entered, not only at
	/// Init.
	/// </summary>
	public override void OnEnter()
	{
		base.OnEnter();
		UpdatePremiumState();
		RefreshAvatar();
	}

	void RefreshAvatar()
	{
		// The avatar arrives through a callback, driven by avatarManager.Poll in Update.
		avatarManager.GetAvatar(publicProfile.ToProfile(), avatar =>
		{
			AvatarManager.SetPicture(avatar.texture, picture);
		});
	}

	void UpdatePremiumState()
	{
		PublicProfile me = PublicProfile.GetMe();
		bool isMyProfile = me.userId == userId;

		// Premium controls appear only on one's own profile: the buy button without premium, the
		// remaining time with it.
		if (isMyProfile)
		{
			bool isPremium = Premium.hasPremium;
			getPremiumButton.gameObject.SetActive(!isPremium);
			premiumDays.SetActive(isPremium);
			premiumDaysLabel.text = Language.GetTranslatedText("POPUP_PLAYERPROFILE_PREMIUM") + "\n" + Premium.localizedPremiumTimeRemaining;
		}
		else
		{
			getPremiumButton.gameObject.SetActive(false);
			premiumDays.SetActive(false);
		}
	}

	void OnClickSelectNationality()
	{
		// Prevent the nation popup from appearing in a race
		if (GameSystem.hasInstance)
		{
			Alert.Show(Language.GetTranslatedText("ALERT_PLAYERPROFILE_COUNTRYINRACE"));
			return;
		}

		// Only the profile's owner can change the nation; for anyone else the click does nothing.
		if (userId == PublicProfile.GetMe().userId)
		{
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			LoginFlowNation nationPopup = popupSystem.CreatePopup<LoginFlowNation>("LoginFlowNation");
			nationPopup.defaultNation = publicProfile.nation.id;
			// A profile with no region passes an empty region id as the default.
			nationPopup.defaultRegion = publicProfile.region != null ? publicProfile.region.id : string.Empty;
			nationPopup.onClickDone = (Nation n, Region r) =>
			{
				publicProfile.nation = n;
				publicProfile.region = r;

				// The new nation and region are saved with upload before the texts and the flag
				// are redrawn.
				publicProfile.Save(upload: true);

				SetNationAndRegionText(publicProfile.nation, publicProfile.region);

				countryFlag.nation = publicProfile.nation;
				StartCoroutine(countryFlag.DisplayImage(countryFlag.nation));
			};
			nationPopup.onClickCancel = () =>
			{
				// do nothing
			};
			popupSystem.Push(nationPopup);
		}
	}

	void OnClickGetPremium()
	{
		PremiumPopup.Show();
	}

    void OnClickFollow()
    {
		// The client is created once and reused; when logged out it stays null and the click does
		// nothing.
		client = client ?? (MonoSingleton<TurboNet>.instance.IsAuthenticated() ? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient() : null);
        if (client != null)
        {
			// Set as soon as a request is sent, whether or not it succeeds.
			didModifyFollowing = true;
            // The button is disabled and the spinner shown until one of the callbacks below resets
            // it.
            UpdateFollowButton(true);

            if (isFollowing.Value)
            {
                MonoSingleton<TurboNet>.instance.followings.Unfollow(client, userId, () =>
                {
                    isFollowing = false;
                    UpdateFollowButton(false);
                    // The cached flag is updated so a later Show for this user starts from the new
                    // state.
                    caches[userId].isFollowing = false;
                }, msg =>
                {
                    Alert.ShowError(Language.GetTranslatedText("ALERT_PLAYERPROFILE_FAILED"), msg);
                    UpdateFollowButton(false);
                });
            }
            else
            {
                MonoSingleton<TurboNet>.instance.followings.Follow(client, publicProfile, processedUsers =>
				{
					isFollowing = true;
					UpdateFollowButton(false);
					caches[userId].isFollowing = true;
				}, msg =>
				{
					Alert.ShowError(Language.GetTranslatedText("ALERT_PLAYERPROFILE_FAILED"), msg);
                    UpdateFollowButton(false);
                });
            }
        }
    }

	/// <summary>
	/// While updating, the spinner shows and both button and label are off. The label text follows
	/// isFollowing, with null counting as not following.
	/// </summary>
	void UpdateFollowButton(bool isUpdating)
	{
		followSpinner.SetActive(isUpdating);
		followButton.isEnabled = !isUpdating;
		followButtonLabel.enabled = !isUpdating;

		if (isFollowing.HasValue && isFollowing.Value)
		{
			followButtonLabel.text = Language.GetTranslatedText("BUTTON_UNFOLLOW");
		}
		else
		{
			followButtonLabel.text = Language.GetTranslatedText("BUTTON_FOLLOW");
		}
	}

	void SetNationAndRegionText(Nation n, Region r)
	{
		// Native names are used when the nation belongs to the current language's nation ids.
		// Region text stays empty when either the nation or the region is null.
		var languageCodeToNationIds = Language.LanguageCodeToNationIds(Language.CurrentLanguage());

		country.text = (n == null) ? string.Empty : (languageCodeToNationIds.Contains(n.id) ? n.TryGetNativeName() : n.name);
		region.text = (n == null || r == null) ? string.Empty : (languageCodeToNationIds.Contains(n.id) ? r.TryGetNativeName() : r.name);
	}

	/// <summary>
	/// Polls the avatar manager and, once created, the follow client.
	/// </summary>
	protected override void Update()
	{
		base.Update();
		avatarManager.Poll();

		if (client != null)
		{
			client.Poll();
		}
	}

	public void OnClickSettings()
	{
		MonoSingleton<PopupSystem>.instance.Push("AccountSettings");
	}

	/// <summary>
	/// The caller's onClickBack runs before the popup is popped.
	/// </summary>
	public override void OnClickBack()
	{
		if (onClickBack != null)
		{
			onClickBack();
		}

		base.OnClickBack();
	}

	/// <summary>
	/// A skin is applied only when its item was found; with no skin nothing is changed.
	/// </summary>
	void SetBikeSkin(VirtualItems.VirtualBikeItem bike, VirtualItems.VirtualBikeCustomizeItem skin, SkinnedMeshRenderer renderer)
	{
		if (skin != null)
		{
			BikeAndRiderSkinner.SetBikeUISkin(this.bikeRenderer, bike.id, skin.id);
		}
	}
	void SetRiderSkin(VirtualItems.VirtualRiderItem rider, VirtualItems.VirtualRiderCustomizeItem skin, SkinnedMeshRenderer renderer)
	{
		if (skin != null)
		{
			BikeAndRiderSkinner.SetRiderSkin(this.riderRenderer, rider.id, skin.id);
		}
	}
}
