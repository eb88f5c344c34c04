/*
 * Schedules Android local notifications for when the app goes to the background and cancels them
 * when it comes back. Init loads the saved NotificationData from an encrypted file and registers
 * seven Notification definitions. Each definition bundles a scheduling test, a fire time, its text
 * and an optional action to run once it has fired. OnApplicationPause(true) rebuilds the whole
 * schedule from those definitions and records the play time, and OnApplicationPause(false) cancels
 * everything and checks for the return reward. Event hooks such as OnBikePurchased store
 * timestamps that the scheduling tests compare against, and most state changes are saved to disk
 * right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using Drasania.Net.OM;
using UnityEngine;
using Prime31;
using VirtualItems;
using Random = UnityEngine.Random;

public class LocalNotificationManager : MonoSingleton<LocalNotificationManager>
{
	/// <summary>
	/// Holds all persisted state: activity timestamps in server milliseconds, the currently
	/// scheduled notifications and the last time each id fired. Save and FromDictionary map the
	/// whole object to and from a dictionary.
	/// </summary>
	private NotificationData notificationData = new NotificationData();

	/// <summary>
	/// Maps each notification id to its definition. OnNotificationFired looks up the action to run
	/// here, and ScheduleAllNotifications walks every entry.
	/// </summary>
	private Dictionary<string, Notification> allNotifications = new Dictionary<string, Notification>();

	private const string logGroup = "local-notifications";

	private bool hasScheduledDebugNotifications;

	private bool isEligibleForReturnReward;

	public string pathNotificationDirectory
	{
		get;
		private set;
	}

	public string pathNotificationFile
	{
		get;
		private set;
	}

	protected override void Init()
	{
		UnityEngine.Object.DontDestroyOnLoad(base.gameObject);
		pathNotificationDirectory = Path.Combine(Paths.DocumentsPath, "Notifications");
		pathNotificationFile = Path.Combine(pathNotificationDirectory, "not.ms");
		// A file that cannot be read or decrypted is logged, and the default empty
		// NotificationData is kept.
		if (ZipUtil.FileExists(pathNotificationFile))
		{
			try
			{
				Dictionary<string, object> dictionary = ZipUtil.LoadJSONEncrypted(pathNotificationFile);
				FromDictionary(dictionary);
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
			}
		}
		// Reminds an inactive player about the return reward. It fires requiredInactiveTime after
		// the app is paused, and only while that reward is not owned yet.
		Notification notification = new Notification
		{
			id = "play-prompt",
			GetText = () => Language.GetTranslatedText("LOCAL_NOTIFICATION_PLAY_PROMPT", VirtualReturnRewardItem.goldAmount, VirtualReturnRewardItem.rocketAmount),
			ShouldSchedule = delegate
			{
				VirtualReturnRewardItem returnRewardItem = MonoSingleton<VirtualItemList>.instance.returnRewardItem;
				return !returnRewardItem.isOwned;
			},
			GetSchedulingTime = delegate
			{
				DateTime dateTime = TimeUtil.serverLocalTimeIfAvailable;
				DateTime result = dateTime.Add(VirtualReturnRewardItem.requiredInactiveTime);
				return result;
			},
			doAfterFiring = delegate
			{
				ClaimReturnRewardIfEligible();
			}
		};
		Notification jamRoundEndNotification = new Notification();
		jamRoundEndNotification.id = "jam-round-end";
		// The anonymous delegates below that omit a parameter list ignore the last-fired time they
		// are passed. These checks make sure every object the text and time delegates read is
		// present.
		jamRoundEndNotification.ShouldSchedule = delegate
		{
			return MonoSingleton<TurboNet>.hasInstance && MonoSingleton<TurboNet>.instance.user != null && MonoSingleton<TurboNet>.instance.jamManager != null && MonoSingleton<TurboNet>.instance.jamManager.jamRound != null && MonoSingleton<TurboNet>.instance.jamManager.jamDivision != null;
		};
		jamRoundEndNotification.GetText = delegate
		{
			JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
			JamRound jamRound = jamManager.jamRound;
			JamDivision jamDivision = jamManager.jamDivision;
			// The division is clamped to 1–10, so the improve text can name division 0 and the
			// fall text can name division 11.
			int division = Mathf.Clamp(jamDivision.division, 1, 10);
			BoardId boardId = jamRound.boardId;
			BoardRankList boardRankList = jamManager.GetCachedBoardRanks(boardId.id).Get();
			if (boardRankList != null)
			{
				BoardRank rankByBoardId = boardRankList.GetRankByBoardId(boardId.id);
				float? normalizedRank = rankByBoardId.CalcNormalizedRank();
				if (normalizedRank.HasValue)
				{
					float rank = normalizedRank.Value;
					// For division 3, the thresholds are 0.3 (stayThreshold) and 0.2 (improveThreshold).
					// A normalized rank of 0.15 gives the improve text for division 2, 0.25 gives the
					// stay text for 3, and 0.4 gives the fall text for 4.
					float stayThreshold = division / 10f;
					float improveThreshold = (division - 1) / 10f;
					if (rank <= improveThreshold)
					{
						return Language.GetTranslatedText("LOCAL_NOTIFICATION_JAM_END_IMPROVE", division - 1);
					}
					if (rank <= stayThreshold)
					{
						return Language.GetTranslatedText("LOCAL_NOTIFICATION_JAM_END_STAY", division, division);
					}
					return Language.GetTranslatedText("LOCAL_NOTIFICATION_JAM_END_FALL", division + 1);
				}
			}
			// Without cached board ranks or a normalized rank there is no text, and
			// ScheduleNotification then skips this notification.
			return null;
		};
		jamRoundEndNotification.GetSchedulingTime = delegate
		{
			JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
			JamRound jamRound = jamManager.jamRound;
			DateTime date = jamRound.closeTime.ToLocalTime().Date;
			// Fires at 17:00 local time on the day before the round closes. For example, a round
			// that closes on the 12th at 09:00 fires on the 11th at 17:00.
			return date.AddDays(-1.0).AddHours(17);
		};
		jamRoundEndNotification.doAfterFiring = OpenJam;
		Notification jamRoundStartedNotification = new Notification();
		jamRoundStartedNotification.id = "jam-round-started";
		jamRoundStartedNotification.ShouldSchedule = delegate
		{
			return MonoSingleton<TurboNet>.hasInstance && MonoSingleton<TurboNet>.instance.user != null && MonoSingleton<TurboNet>.instance.jamManager != null && MonoSingleton<TurboNet>.instance.jamManager.jamRound != null;
		};
		jamRoundStartedNotification.GetSchedulingTime = delegate
		{
			DateTime result = DateTime.MinValue;
			JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
			int roundNumber = (int)(jamRound.roundNumber + 1);
			// Only a round number at or above the last one notified gets a time. Any other round
			// keeps DateTime.MinValue, which ScheduleNotification treats as already past.
			if (roundNumber >= GamePrefs.lastNotifiedJamRound)
			{
				result = jamRound.closeTime.ToLocalTime();
				// Moves night-time close times to 08:00. A 23:00 close moves forward 9 hours to
				// 08:00 the next day, and a 03:00 close moves forward 5 hours to 08:00 the same
				// day.
				if (result.Hour >= 22)
				{
					result = result.AddHours(32 - result.Hour);
				}
				else if (result.Hour <= 7)
				{
					result = result.AddHours(8 - result.Hour);
				}
			}
			// This runs each time the time is computed, so asking for the time also records the
			// round in GamePrefs and saves it.
			GamePrefs.lastNotifiedJamRound = roundNumber;
			GamePrefs.Save();
			return result;
		};
		jamRoundStartedNotification.GetText = delegate
		{
			JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
			int roundNumber = (int)(jamRound.roundNumber + 1);
			// Random.Range with ints excludes the upper bound, so one of three text keys (suffix
			// 1, 2 or 3) is picked.
			string key = "LOCAL_NOTIFICATION_JAM_START_" + Random.Range(1, 4);
			return Language.GetTranslatedText(key, roundNumber);
		};
		jamRoundStartedNotification.doAfterFiring = OpenJam;
		Notification bossTauntNotification = new Notification
		{
			id = "boss-taunt",
			ShouldSchedule = delegate(DateTime lastFiredTime)
			{
				BossItem currentBoss = MonoSingleton<GameProgress>.instance.currentBoss;
				// Schedules only while the current boss is unlocked and this taunt has not fired
				// since that boss unlock was recorded.
				bool isBossUnlocked = currentBoss != null && currentBoss.isUnlocked;
				long lastFiredMillis = TimeUtil.DateTimeToServerMillis(lastFiredTime);
				bool hasFiredSince = lastFiredMillis > notificationData.lastBossUnlockedTime;
				return isBossUnlocked && !hasFiredSince;
			},
			GetText = () => Language.GetTranslatedText(MonoSingleton<GameProgress>.instance.currentBoss.boss.notificationTaunt.text),
			GetSchedulingTime = delegate
			{
				DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
				DateTime result = serverLocalTimeIfAvailable.AddDays(3.0);
				return result;
			}
		};
		Notification starterPackNotification = new Notification
		{
			id = "starter-pack",
			ShouldSchedule = delegate
			{
				DateTime dateTime = MonoSingleton<PrivateProfile>.instance.firstInstallDate.AddHours(24.0);
				// Only offered within 24 hours of the first install and while the pack is not
				// owned. The time is set 23 hours after install, so a pause after that hour gives
				// a past time, which is not scheduled.
				bool flag = TimeUtil.serverLocalTimeIfAvailable > dateTime;
				bool flag2 = !MonoSingleton<Wallet>.instance.isStarterPackOwned;
				return flag2 && !flag;
			},
			GetSchedulingTime = () => MonoSingleton<PrivateProfile>.instance.firstInstallDate.AddHours(24.0).AddHours(-1.0),
			GetText = () => Language.GetTranslatedText("LOCAL_NOTIFICATION_STARTER_PACK")
		};
		Notification bikeUnlockedNotification = new Notification
		{
			id = "bike-unlocked",
			ShouldSchedule = delegate(DateTime lastFiredTime)
			{
				VirtualBikeItem nextBikePurchase = MonoSingleton<VirtualItemList>.instance.nextBikePurchase;
				// Needs the next bike to be unlocked and no firing of this notice since the last
				// bike purchase. This one uses device time rather than server time.
				bool isNextBikeUnlocked = nextBikePurchase != null && nextBikePurchase.isUnlocked;
				long lastFiredMillis = TimeUtil.DateTimeToServerMillis(lastFiredTime);
				bool hasFiredSince = lastFiredMillis > notificationData.lastBikePurchaseTime;
				return isNextBikeUnlocked && !hasFiredSince;
			},
			GetSchedulingTime = () => DateTime.Now.AddDays(1.0),
			GetText = () => Language.GetTranslatedText("LOCAL_NOTIFICATION_NEW_BIKE", MonoSingleton<VirtualItemList>.instance.nextBikePurchase.number)
		};
		Notification unlockedGearNotification = new Notification
		{
			id = "unlocked-gear",
			GetText = () => Language.GetTranslatedText("LOCAL_NOTIFICATION_NEW_GEAR"),
			ShouldSchedule = delegate(DateTime lastFiredTime)
			{
				// New gear counts only if it was unlocked after the last rider shop visit, and a
				// firing after that unlock stops it from being scheduled again.
				bool hasNewGear = notificationData.lastGearUnlockTime > notificationData.lastRiderShopVisit;
				long lastFiredMillis = TimeUtil.DateTimeToServerMillis(lastFiredTime);
				bool hasFiredSince = lastFiredMillis > notificationData.lastGearUnlockTime;
				return hasNewGear && !hasFiredSince;
			},
			GetSchedulingTime = () => TimeUtil.serverLocalTimeIfAvailable.AddDays(1.0)
		};
		AddNotification(notification);
		AddNotification(jamRoundEndNotification);
		AddNotification(jamRoundStartedNotification);
		AddNotification(bossTauntNotification);
		AddNotification(starterPackNotification);
		AddNotification(bikeUnlockedNotification);
		AddNotification(unlockedGearNotification);
		// The handler is attached before the check, so any notification the check reports reaches
		// OnNotificationFired.
		EtceteraAndroidManager.notificationReceivedEvent += OnNotificationFired;
		EtceteraAndroid.checkForNotifications();
		CheckReturnRewardEligibility();
		ClearBadge();
	}

	/// <summary>
	/// A lastPlayedTime of 0 means no pause has been recorded yet. Otherwise the player is eligible
	/// once the gap since the last pause is at least requiredInactiveTime.
	/// </summary>
	private void CheckReturnRewardEligibility()
	{
		if (notificationData.lastPlayedTime > 0)
		{
			DateTime dateTime = TimeUtil.ServerMillisToDateTime(notificationData.lastPlayedTime);
			TimeSpan timeSpan = TimeUtil.serverLocalTimeIfAvailable - dateTime;
			DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Time since last app launch: " + timeSpan.ToString());
			if (timeSpan >= VirtualReturnRewardItem.requiredInactiveTime)
			{
				isEligibleForReturnReward = true;
			}
		}
	}

	/// <summary>
	/// Runs after the play-prompt notification fires. It grants the reward and shows its popup only
	/// if the player was inactive long enough and does not own the reward yet.
	/// </summary>
	public void ClaimReturnRewardIfEligible()
	{
		VirtualReturnRewardItem returnRewardItem = MonoSingleton<VirtualItemList>.instance.returnRewardItem;
		if (isEligibleForReturnReward && !returnRewardItem.isOwned)
		{
			returnRewardItem.Take("Returned from notification after being inactive");
			PopupSystem instance = MonoSingleton<PopupSystem>.instance;
			ReturnRewardPopup returnRewardPopup = instance.CreatePopup<ReturnRewardPopup>();
			returnRewardPopup.Init(VirtualReturnRewardItem.goldAmount, VirtualReturnRewardItem.rocketAmount);
			instance.Push(returnRewardPopup);
		}
	}

	/// <summary>
	/// Records the gear unlock time that the unlocked-gear notification compares with the last
	/// rider shop visit.
	/// </summary>
	public void OnRiderGearUnlocked()
	{
		DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Rider gear unlocked at " + serverLocalTimeIfAvailable);
		notificationData.lastGearUnlockTime = TimeUtil.DateTimeToServerMillis(serverLocalTimeIfAvailable);
		Save();
	}

	public void OnRiderShopEnter()
	{
		DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Rider shop entered at " + serverLocalTimeIfAvailable);
		notificationData.lastRiderShopVisit = TimeUtil.DateTimeToServerMillis(serverLocalTimeIfAvailable);
		Save();
	}

	public void OnBikePurchased()
	{
		DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Bike purchased at " + serverLocalTimeIfAvailable);
		notificationData.lastBikePurchaseTime = TimeUtil.DateTimeToServerMillis(serverLocalTimeIfAvailable);
		Save();
	}

	public void OnBossUnlocked()
	{
		DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Boss unlocked at " + serverLocalTimeIfAvailable);
		notificationData.lastBossUnlockedTime = TimeUtil.DateTimeToServerMillis(serverLocalTimeIfAvailable);
		Save();
	}

	private void OnApplicationPause(bool isPaused)
	{
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "LocalNotificationManager.OnApplicationPause, isPaused: {0}", isPaused);
		// Going to the background rebuilds the schedule and stamps lastPlayedTime. Coming back
		// uses the stamp from the previous pause to test for the return reward, then cancels the
		// system notifications.
		if (isPaused)
		{
			ScheduleAllNotifications();
			notificationData.lastPlayedTime = TimeUtil.DateTimeToServerMillis(TimeUtil.serverLocalTimeIfAvailable);
			Save();
		}
		else
		{
			CheckReturnRewardEligibility();
			EtceteraAndroid.checkForNotifications();
			CancelAllScheduledNotifications();
			hasScheduledDebugNotifications = false;
		}
	}

	private void OnApplicationFocus(bool isFocused)
	{
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "LocalNotificationManager.OnApplicationFocus, isFocused: {0}", isFocused);
	}

	/// <summary>
	/// Records when this id fired so its ShouldSchedule can refuse to repeat it. It then drops the
	/// id's entry and system notification and runs its action. Once no entries remain, everything
	/// is cleared and saved.
	/// </summary>
	private void OnNotificationFired(string notificationId)
	{
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "OnNotificationFired, notificationId {0}", notificationId);
		if (!string.IsNullOrEmpty(notificationId))
		{
			DateTime serverLocalTimeIfAvailable = TimeUtil.serverLocalTimeIfAvailable;
			long value = TimeUtil.DateTimeToServerMillis(serverLocalTimeIfAvailable);
			notificationData.lastFiredTime[notificationId] = value;
			DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Saving that {0} was last fired at {1}", notificationId, serverLocalTimeIfAvailable);
			CancelNotifications(notificationId);
			Notification notification;
			if (allNotifications.TryGetValue(notificationId, out notification) && notification.doAfterFiring != null)
			{
				notification.doAfterFiring();
			}
		}
		if (notificationData.scheduledNotifications.Count == 0)
		{
			ClearAndCancelAllNotifications();
		}
	}

	public void Save()
	{
		try
		{
			Directory.CreateDirectory(pathNotificationDirectory);
			Dictionary<string, object> data = AsDictionary();
			ZipUtil.SaveJSONEncrypted(data, pathNotificationFile);
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	/// <summary>
	/// Entries whose time has already passed are removed here, and that removal is saved.
	/// </summary>
	public bool HasActiveNotificationWithIdentifier(string identifier)
	{
		if (!notificationData.scheduledNotifications.ContainsKey(identifier))
		{
			return false;
		}
		ScheduledNotification scheduledNotification = notificationData.scheduledNotifications[identifier];
		if (DateTime.Now > scheduledNotification.when)
		{
			notificationData.scheduledNotifications.Remove(identifier);
			Save();
			return false;
		}
		return true;
	}

	private void ClearBadge()
	{
	}

	/// <summary>
	/// Cancels every system notification, then forgets the scheduled entries and saves.
	/// </summary>
	public void ClearAndCancelAllNotifications()
	{
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Clear and cancel all notifications");
		CancelAllScheduledNotifications();
		notificationData.scheduledNotifications.Clear();
		Save();
	}

	/// <summary>
	/// Entries are removed from the saved dictionary before their Android handles are cancelled.
	/// Ids that are not found are ignored, and the data is saved in every case.
	/// </summary>
	public void CancelNotifications(params string[] identifiers)
	{
		bool flag = false;
		List<ScheduledNotification> list = new List<ScheduledNotification>();
		string[] array = identifiers;
		ScheduledNotification item;
		foreach (string text in array)
		{
			if (notificationData.scheduledNotifications.TryGetValue(text, out item))
			{
				DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Cancel notification with identifier: {0}, handle: {1}, scheduled for {2}", text, item.androidHandle, item.when);
				if (notificationData.scheduledNotifications.Remove(text))
				{
					list.Add(item);
					flag = true;
				}
			}
		}
		if (flag)
		{
			foreach (ScheduledNotification item2 in list)
			{
				EtceteraAndroid.cancelNotification(item2.androidHandle);
			}
		}
		Save();
	}

	/// <summary>
	/// Only the system notifications are cancelled here. The scheduledNotifications entries stay in
	/// place until they are cleared or removed elsewhere.
	/// </summary>
	private void CancelAllScheduledNotifications()
	{
		try
		{
			foreach (KeyValuePair<string, ScheduledNotification> scheduledNotification in notificationData.scheduledNotifications)
			{
				string key = scheduledNotification.Key;
				ScheduledNotification value = scheduledNotification.Value;
				DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Cancel notification with identifier: {0}, handle: {1}, scheduled for {2}", key, value.androidHandle, value.when);
				EtceteraAndroid.cancelNotification(value.androidHandle);
			}
			EtceteraAndroid.cancelAllNotifications();
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	public void Schedule(string notificationId, DateTime when, string text)
	{
		DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Schedule notification: ('" + notificationId + "', " + when.ToShortDateString() + " " + when.ToShortTimeString() + ", '" + text + "')");
		ScheduleNotification(notificationId, when, text);
		Save();
	}

	/// <summary>
	/// Skips times that are not in the future and null or empty text. The delay is at least 15
	/// seconds, so a time 5 seconds ahead is still scheduled 15 seconds out. The old entry for the
	/// same id is cancelled before the new one is stored; reversing that order would remove the new
	/// entry.
	/// </summary>
	private void ScheduleNotification(string notificationId, DateTime when, string text)
	{
		try
		{
			if (when > DateTime.Now && !string.IsNullOrEmpty(text))
			{
				int delaySeconds = Mathf.Max((int)(when - DateTime.Now).TotalSeconds, 15);
				ScheduledNotification scheduledNotification = default(ScheduledNotification);
				scheduledNotification.when = when;
				scheduledNotification.text = text;
				scheduledNotification.androidHandle = EtceteraAndroid.scheduleNotification(delaySeconds, "Mad Skills BMX 2", text, text, notificationId);
				if (notificationData.scheduledNotifications.ContainsKey(notificationId))
				{
					DebugLog.Log("local-notifications", DebugLog.Level.Warning, "Replacing existing notification with id {0}", notificationId);
					CancelNotifications(notificationId);
				}
				notificationData.scheduledNotifications[notificationId] = scheduledNotification;
				DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Successfully scheduled notification id: {0}, when: {1}, text: {2}, androidHandle: {3}", notificationId, scheduledNotification.when, scheduledNotification.text, scheduledNotification.androidHandle);
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	private Dictionary<string, object> AsDictionary()
	{
		return ObjectMapper.MapToDictionary(notificationData);
	}

	private void FromDictionary(Dictionary<string, object> dict)
	{
		notificationData = ObjectMapper.MapFromDictionary<NotificationData>(dict);
	}

	private void OpenJam()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		bool flag = menuSystem.menuStack.Peek() is JamMenu;
		if (!flag && MonoSingleton<TurboNet>.instance.IsAuthenticationIntact())
		{
			if (Scenes.IsCurrentScene(Scenes.gameScene))
			{
				EndScreenTools.AskToLeaveRace(delegate
				{
					SceneLoader.Load(Scenes.menuScene, delegate
					{
						MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
						MainMenu mainMenu = menuSystem.CreateMenu<MainMenu>();
						JamMenu newJamMenu = menuSystem.CreateMenu<JamMenu>();
						newJamMenu.Init();
						menuSystem.Push(mainMenu, newJamMenu);
					});
				});
				return;
			}
			JamMenu jamMenu = menuSystem.CreateMenu<JamMenu>();
			jamMenu.Init();
			menuSystem.Push(jamMenu);
		}
	}

	private void AddNotification(Notification notification)
	{
		allNotifications[notification.id] = notification;
	}

	private void Schedule(Notification notification, DateTime when)
	{
		ScheduleNotification(notification.id, when, notification.GetText());
	}

	private void Schedule(Notification notification)
	{
		Schedule(notification, notification.GetSchedulingTime());
	}

	/// <summary>
	/// Starts from an empty schedule. An id that has never fired reads as 0 milliseconds. An
	/// exception from any definition skips only that definition, and the rest are still scheduled.
	/// </summary>
	private void ScheduleAllNotifications()
	{
		ClearAndCancelAllNotifications();
		foreach (Notification value in allNotifications.Values)
		{
			try
			{
				long value2 = 0L;
				notificationData.lastFiredTime.TryGetValue(value.id, out value2);
				DateTime dateTime = TimeUtil.ServerMillisToDateTime(value2);
				if (value.ShouldSchedule(dateTime))
				{
					Schedule(value);
				}
				else
				{
					DebugLog.Log("local-notifications", DebugLog.Level.Verbose, "Requirements not met for {0}. Not scheduling.", value.id);
				}
			}
			catch (Exception)
			{
			}
		}
	}

	public void DebugScheduleAllNotifications(DateTime when)
	{
	}

	private class NotificationData
	{
		public long lastPlayedTime;

		public long lastRiderShopVisit;

		public long lastGearUnlockTime;

		public long lastBikePurchaseTime;

		public long lastBossUnlockedTime;

		public Dictionary<string, ScheduledNotification> scheduledNotifications = new Dictionary<string, ScheduledNotification>();

		public Dictionary<string, long> lastFiredTime = new Dictionary<string, long>();
	}

	private class Notification
	{
		public string id;

		public Func<string> GetText;

		public Func<DateTime> GetSchedulingTime;

		public Action doAfterFiring;

		/// <summary>
		/// The default test always allows scheduling.
		/// </summary>
		public Func<DateTime, bool> ShouldSchedule = (DateTime lastFiredTime) => true;
	}

	private struct ScheduledNotification
	{
		public DateTime when;

		public string text;

		public int androidHandle;
	}
}
