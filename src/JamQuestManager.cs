/*
 * Defines jam quests and tracks one daily quest for each player across a jam round. JamQuests
 * builds quest objects from an id and the live jam round, and resets the per-level play counters
 * those quests read. JamQuestManager is a persistent singleton that keeps a QuestData record,
 * saves it encrypted to disk and flags it for upload. Refresh is the entry point: it opens round
 * progress, drops a quest left over from another round and, once a full day has passed since the
 * stored receive date, hands out the next quest from a shuffled queue. CompleteQuest counts
 * completions, and TryApplyJamRoundReward pays a bonus scaled by them once the loaded round
 * differs from the stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using P31RestKit;

using Drasania.Net;
using Drasania.Net.OM;

using Quests;
using Rewards;

public static class JamQuests {
	/// <summary>
	/// These ids are both the keys of GetQuestWithId's switch and the entries placed into the
	/// shuffled quest queue.
	/// </summary>
	public const string tryJamFirstTime = "tryJamFirstTime";
	public const string finishAllTracksJamQuest = "finishAllTracksJamQuest";

	public static List<string> tutorialQuests { get { return m_tutorialQuests; } }
	/// <summary>
	/// Queued ahead of the regular quests, and only on the first shuffle of a saved record (see
	/// ShuffleQuests).
	/// </summary>
	static List<string> m_tutorialQuests = new List<string>() { tryJamFirstTime };

	public static List<string> jamQuests { get { return m_jamQuests; } }
	static List<string> m_jamQuests = new List<string>() { finishAllTracksJamQuest };

	/// <summary>
	/// Negative indices and indices past 6 fall to the default, so division 2 gives 50 and division
	/// 9 gives 1500. currentCashRewardForJamRound multiplies this by the completion bonus.
	/// </summary>
	public static int GetJamRoundBaseReward(int divisionIndex) {
		switch (divisionIndex) {
		case 0:
			return 15;
		case 1:
			return 25;
		case 2:
			return 50;
		case 3:
			return 220;
		case 4:
			return 720;
		case 5:
			return 940;
		case 6:
			return 1200;
		default:
			return 1500;
		}
	}

	/// <summary>
	/// Uses the same index rules as the base reward: tier 3 pays 200 for the daily quest, and
	/// anything past 6 pays 2000.
	/// </summary>
	public static int GetDailyJamReward(int divisionIndex) {
		switch (divisionIndex) {
		case 0:
			return 50;
		case 1:
			return 50;
		case 2:
			return 100;
		case 3:
			return 200;
		case 4:
			return 400;
		case 5:
			return 800;
		case 6:
			return 1600;
		default:
			return 2000;
		}
	}

	/// <summary>
	/// Returns null when not authenticated, when no jam round is loaded, or for an id outside the
	/// switch, so callers must handle a missing quest.
	/// </summary>
	public static JamQuest GetQuestWithId(string questId, int jamDay, int rewardTier) {
		var turboNet = TurboNet.instance;
		if (!turboNet.IsAuthenticated() || turboNet.jamManager == null || turboNet.jamManager.jamRound == null)
			return null;

		var jamRound = turboNet.jamManager.jamRound;

		int raceCountReq = 1;
		switch (questId) {
		default:
			return null;
		case tryJamFirstTime:
			// The requirements entry uses collection-initializer syntax, so it adds to the list
			// the new JamQuest already holds rather than replacing it.
			return new JamQuest() {
				id = questId,
				title = "QUEST_JAM_TUTORIAL_PLAYONCE_TITLE",
				requirements = {
					new Requirement("jam_race_placement", false, 1, Operator.GreaterOrEquals, "QUEST_JAM_TUTORIAL_PLAYONCE_REQUIREMENT")
				},
				rewards = new RewardSet(tryJamFirstTime).AddReward(new MoneyReward(0, 50), ApplyCondition.FirstWin),
			};
		case finishAllTracksJamQuest:
			// There is one requirement per level of the live round, so the quest's size follows
			// the round. For example, levels with index 3 and 7 give the keys
			// jam_level_3_played_today and jam_level_7_played_today, each needing at least
			// raceCountReq plays.
			int numJamLevels = jamRound.levels.Length;
			Requirement[] levelRequirements = new Requirement[numJamLevels];
			for (int i = 0; i < numJamLevels; i++) {
				var levelIndex = jamRound.levels[i].index;
				// This key format must match ClearQuestVariables, which zeroes the same keys.
				var variableKey = string.Format("jam_level_{0}_played_today", levelIndex);

				levelRequirements[i] = new Requirement(variableKey, true, raceCountReq, Operator.GreaterOrEquals);
			}
			return new JamQuest() {
				id = questId,
				title = "QUEST_JAM_PLAYTRACKSXTIMES_TITLE",
				requirements = {
					new JointRequirement(levelRequirements, "QUEST_JAM_PLAYTRACKSXTIMES_REQUIREMENT", raceCountReq)
				},
				rewards = new RewardSet("Completed " + questId).AddReward(new MoneyReward(0, GetDailyJamReward(rewardTier)), ApplyCondition.FirstWin),
			};
		}
	}


	/// <summary>
	/// Sets the overall daily counter and every level counter of the round to 0 before a new quest
	/// is issued, so plays from earlier days cannot satisfy it.
	/// </summary>
	public static void ClearQuestVariables(JamRound jamRound) {
		var tv = TurboVariables.instance;

		tv.SetPersistentVariable("jam_played_today", 0);

		if (jamRound == null)
			return;

		foreach (var level in jamRound.levels) {
			var variableKey = string.Format("jam_level_{0}_played_today", level.index);

			tv.SetPersistentVariable(variableKey, 0);
		}

		tv.SaveIfDirty();
	}
}

public class JamQuestManager : MonoSingleton<JamQuestManager>, Synchronizable {
	/// <summary>
	/// Completion count for one round. It stays until ClearActiveJamRound, and
	/// TryApplyJamRoundReward compares its round number with the live round.
	/// </summary>
	private class JamRoundProgress {
		public long jamRoundNumber;
		public int totalDaysInRound;
		public int questsCompletedInRound;
	}

	/// <summary>
	/// The whole persisted record; AsDictionary and FromDictionary convert it to and from the
	/// dictionary that ZipUtil writes.
	/// </summary>
	private class QuestData {
		public DateTime questReceivedDate = DateTime.MinValue;
		public long questReceivedJamRound = 0;
		public string currentQuestId = string.Empty;
		public int questJamDay = 0;
		public int questRewardTier = 0;
		public List<string> randomizedQuests = new List<string>();
		public bool hasPlayedTutorial = false;
		public bool hasSeenCurrentQuest = false;
		public JamRoundProgress jamRoundProgress;
	}

	const int eveningNotificationHour = 18;
	const int scheduleNotificationDaysAhead = 1;

	public bool hasSeenCurrentQuest {
		get { return data.hasSeenCurrentQuest; }
		set {
			if (data.hasSeenCurrentQuest != value) {
				data.hasSeenCurrentQuest = value;
				Save();
			}
		}
	}

	public bool isChangeQuestEnabled = true;

	public int questsCompletedInActiveRound {
		get { return data.jamRoundProgress == null ? 0 : data.jamRoundProgress.questsCompletedInRound; }
	}

	public int totalDaysInActiveRound {
		get { return data.jamRoundProgress == null ? 0 : data.jamRoundProgress.totalDaysInRound; }
	}

	/// <summary>
	/// Returns true at once in the debug case when there is no quest. Otherwise it needs changes
	/// enabled, at least one whole day since the receive date, and fewer completions than days in
	/// the stored round, so a fully completed round gets no more quests.
	/// </summary>
	public bool shouldChangeQuest {
		get {
			var shouldNewQuestBeImmediate = string.IsNullOrEmpty(data.currentQuestId) && DebugSettings.instance.getNewJamQuestImmediately;
			var isCurrentQuestOld = (questTimeNow - data.questReceivedDate).Days > 0;
			var isJamRoundsNotComplete = data.jamRoundProgress != null && data.jamRoundProgress.questsCompletedInRound < data.jamRoundProgress.totalDaysInRound;

			return shouldNewQuestBeImmediate || (isChangeQuestEnabled && isCurrentQuestOld && isJamRoundsNotComplete);
		}
	}

	JamQuest m_currentQuest;
	/// <summary>
	/// Built lazily from the stored id. If the receive date is a day or more behind, the id is
	/// cleared instead (without saving) and null is returned.
	/// </summary>
	public JamQuest currentQuest {
		get {
			if (m_currentQuest == null && !string.IsNullOrEmpty(data.currentQuestId)) {
				if ((questTimeNow - data.questReceivedDate).Days == 0) {
					m_currentQuest = GetQuestFromData(data);
				}
				else {
					data.currentQuestId = string.Empty;
				}
			}

			return m_currentQuest;
		}
	}

	public int currentCashRewardForJamRound {
		get {
			// With 4 of 5 days done, progress is 0.8, which is not above 0.8, so the multiplier is
			// 2; at tier 2 that gives 50 × 2 = 100. Five of 5 gives 10 × 50 = 500. The tier comes
			// from the current division, not from the one stored with the quest.
			float jamRoundProgress = totalDaysInActiveRound > 0 ? Mathf.Clamp01(questsCompletedInActiveRound / (float)totalDaysInActiveRound) : 0;
			int bonusMultiplier = jamRoundProgress == 1f ? 10 : jamRoundProgress > 0.8f ? 5 : jamRoundProgress > 0.5f ? 2 : jamRoundProgress > 0f ? 1 : 0;

			return JamQuests.GetJamRoundBaseReward(currentQuestRewardTier) * bonusMultiplier;
		}
	}

	public string pathProgressDirectory { get; private set; }

	public string pathProgressFile { get; private set; }

	public bool didLoadFail { get; set; }

	public DateTime questTimeNow { get { return TimeUtil.serverTimeIfAvailable; } }

	QuestData data;

	int maxRewardTier {
		get {
			return Divisions.instance.regularDivisions.Count - 1;
		}
	}

	public int currentQuestRewardTier {
		get {
			var divisions = Divisions.instance;
			// Falls back to the last played division when no division is current.
			var division = divisions.currentDivision ?? divisions.lastPlayedDivision;
			return Mathf.Min(division.divisionIndex, this.maxRewardTier);
		}
	}

	/// <summary>
	/// Registers with the synchronizer, then loads the file if it exists. A failed load is logged,
	/// sets didLoadFail and leaves an empty record.
	/// </summary>
	protected override void Init() {
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
		DontDestroyOnLoad(gameObject);

		pathProgressDirectory = Path.Combine(Paths.DocumentsPath, "Progress");
		pathProgressFile = Path.Combine(pathProgressDirectory, "jqm.ms");

		if (ZipUtil.FileExists(pathProgressFile)) {
			try {
				var dict = ZipUtil.LoadJSONEncrypted(pathProgressFile);
				FromDictionary(dict);
			}
			catch (Exception e) {
				Debug.LogException(e);
				didLoadFail = true;
			}
		}

		if (data == null)
			data = new QuestData();
	}

	/// <summary>
	/// SetJamRound must run first, because shouldChangeQuest reads round progress. Without it, a
	/// player with no progress would never get a quest.
	/// </summary>
	public void Refresh(JamRound updatedJamRound) {
		if (!isChangeQuestEnabled || updatedJamRound == null)
			return;

		SetJamRound(updatedJamRound);
		// A quest from another round is dropped without being counted as completed.
		bool isNewRound = data.questReceivedJamRound != updatedJamRound.roundNumber;
		if (isChangeQuestEnabled && isNewRound) {
			ClearCurrentQuest(false);
		}

		if (shouldChangeQuest) {
			var now = questTimeNow;

			// Outside the round's open window no quest is issued, and any quest cleared above
			// stays cleared.
			if (now < updatedJamRound.openTime || now > updatedJamRound.closeTime)
				return;
			
			// Counts whole days since opening, so 2 days and 5 hours after the round opened gives
			// 2.
			int jamDay = (now - updatedJamRound.openTime).Days;

			JamQuests.ClearQuestVariables(updatedJamRound);
			InitNewQuest(updatedJamRound, jamDay);
		}
	}

	public void CompleteQuest() {
		ClearCurrentQuest(true);
	}

	// Returns true if cash was given
	public bool TryApplyJamRoundReward() {
		// Pays only when the stored progress belongs to a round other than the live one. It
		// returns true even when the computed reward is 0, and it leaves the stored progress
		// unchanged.
		var drasania = TurboNet.instance;
		var isValidJamRound = drasania.IsAuthenticated() && drasania.jamManager != null && drasania.jamManager.jamRound != null;
		var isDataDifferentJamRound = isValidJamRound && data.jamRoundProgress != null && data.jamRoundProgress.jamRoundNumber != drasania.jamManager.jamRound.roundNumber;

		if (isValidJamRound && isDataDifferentJamRound) {
			int cashReward = Mathf.Max(currentCashRewardForJamRound, 0);

			string reason = string.Format("completed {0}/{1} jam quests during round {2}", data.jamRoundProgress.questsCompletedInRound, data.jamRoundProgress.totalDaysInRound, data.jamRoundProgress.jamRoundNumber);

			MonoSingleton<Wallet>.instance.GiveCurrencies(reason, new Money(cashReward, 0), saveNow: true);
			TopBar.instance.topBarCurrency.UpdateBalance(Currency.Cash, MonoSingleton<Wallet>.instance.GetBalance(Currency.Cash));
			
		    return true;
		}

		return false;
	}

	/// <summary>
	/// Dropping progress lets the next SetJamRound start counting for the live round.
	/// </summary>
	public void ClearActiveJamRound() {
		if (data.jamRoundProgress != null) {
			data.jamRoundProgress = null;
			Save();
		}
	}

	/// <summary>
	/// jamQuests holds one id, so the count check is always true and every call reshuffles. As a
	/// result the first quest ever issued is tryJamFirstTime, and every later one is
	/// finishAllTracksJamQuest.
	/// </summary>
	void InitNewQuest(JamRound jamRound, int jamDay) {
		if (data.randomizedQuests.Count == 0 || JamQuests.jamQuests.Count <= 2) {
			ShuffleQuests();
		}

		data.currentQuestId = data.randomizedQuests[0];
		data.randomizedQuests.RemoveAt(0);

		// Stores the round's day start rather than the exact time, so the daily rollover in
		// shouldChangeQuest lines up with the round's opening time of day.
		data.questReceivedDate = GetReceiveDate(jamRound.openTime);
		data.questReceivedJamRound = jamRound.roundNumber;
		data.questRewardTier = currentQuestRewardTier;
		data.questJamDay = jamDay;
		data.hasSeenCurrentQuest = false;

		Save();

		m_currentQuest = GetQuestFromData(data);
	}

	/// <summary>
	/// Creates progress only when none is stored, so a newer round keeps the old progress until
	/// ClearActiveJamRound.
	/// </summary>
	void SetJamRound(JamRound jamRound) {
		if (data.jamRoundProgress == null) {
			data.jamRoundProgress = new JamRoundProgress() {
				jamRoundNumber = jamRound.roundNumber,
				totalDaysInRound = jamRound.daysInRound,
				questsCompletedInRound = 0,
			};

			Save();
		}
	}

	/// <summary>
	/// Goes through the currentQuest property, which may first drop an expired id; in that case
	/// nothing is counted or saved.
	/// </summary>
	void ClearCurrentQuest(bool completed) {
		if (currentQuest != null) {
			if (data.jamRoundProgress != null && completed) {
				data.jamRoundProgress.questsCompletedInRound += 1;
			}
			m_currentQuest = null;
			data.currentQuestId = string.Empty;
			data.questJamDay = 0;

			Save();
		}
	}

	/// <summary>
	/// For a round that opens at 10:00, a call at 08:00 on the 5th gives 10:00 on the 4th, and a
	/// call at 12:00 on the 5th gives 10:00 on the 5th. The result is marked UTC whatever kind the
	/// input has.
	/// </summary>
	DateTime GetReceiveDate(DateTime jamRoundOpen) {
		var time = questTimeNow;
		if (time.TimeOfDay < jamRoundOpen.TimeOfDay) {
			// We haven't yet reached the "day start" of the jam round, set received date to one day earlier
			time = time.AddDays(-1);
		}

		// Round down to a day start that just occured, the day start is based on time of the jam round
		var receiveDate = new DateTime(
			time.Year,
			time.Month,
			time.Day,
			jamRoundOpen.Hour,
			jamRoundOpen.Minute,
			jamRoundOpen.Second,
			DateTimeKind.Utc
		);

		return receiveDate;
	}

	public DateTime questReceivedDate {
		get { return data.questReceivedDate; }
	}

	/// <summary>
	/// One day after the receive date, which is the same point at which shouldChangeQuest treats
	/// the quest as old.
	/// </summary>
	public DateTime nextQuestReceiveDate {
		get { return questReceivedDate.AddDays(1); }
	}

	/// <summary>
	/// Draws the regular ids without replacement in random order, after any tutorial ids. Setting
	/// the tutorial flag here means tutorial ids are queued only once per saved record.
	/// </summary>
	void ShuffleQuests() {
		var randomQuestList = new List<string>(JamQuests.jamQuests);

		data.randomizedQuests.Clear();

		if (!data.hasPlayedTutorial) {
			foreach (string tutorialId in JamQuests.tutorialQuests) {
				data.randomizedQuests.Add(tutorialId);
			}
			data.hasPlayedTutorial = true;
		}

		// Add quests randomly to randomizedQuestList
		while (randomQuestList.Count > 0) {
			int index = UnityEngine.Random.Range(0, randomQuestList.Count);

			data.randomizedQuests.Add(randomQuestList[index]);
			randomQuestList.RemoveAt(index);
		}
	}

	JamQuest GetQuestFromData(QuestData data) {
		int rewardTierClamped = Mathf.Min(data.questRewardTier, this.maxRewardTier);
		return JamQuests.GetQuestWithId(data.currentQuestId, data.questJamDay, rewardTierClamped);
	}

	public Dictionary<string, object> AsDictionary() {
		return ObjectMapper.MapToDictionary(data);
	}

	/// <summary>
	/// A null mapping result falls back to an empty record. The cached quest is dropped so that it
	/// is rebuilt from the new data.
	/// </summary>
	public void FromDictionary(Dictionary<string, object> dict) {
		m_currentQuest = null;
		data = new QuestData();

		data = ObjectMapper.MapFromDictionary<QuestData>(dict);
		data = data ?? new QuestData();
	}

	/// <summary>
	/// Flags the record for upload unless told not to, then writes the whole record. Write errors
	/// are logged and swallowed, so memory can be ahead of the file.
	/// </summary>
	public void Save(bool upload = true) {
		if (upload) {
			needsUpload = true;
		}
		try {
			Directory.CreateDirectory(pathProgressDirectory);
			ZipUtil.SaveJSONEncrypted(AsDictionary(), pathProgressFile);
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Clears both the file and memory, but neither saves nor flags an upload.
	/// </summary>
	public void Wipe() {
		Paths.DeleteSafely(pathProgressFile);
		data = new QuestData();
		m_currentQuest = null;
	}

	public string identifier {
		get { return "jam-quests"; }
	}

	public bool isPublic {
		get { return false; }
	}

	public bool needsUpload { get; set; }
}
