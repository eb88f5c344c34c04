/*
 * Keeps a persisted set of external achievement ids whose unlock has not yet been confirmed, and
 * retries them while the player is signed in. Init fixes the file path, loads the pending set and
 * calls VerifyAchievements. Update hands each pending id to UnlockExternalAchievement without
 * display, gated by retrySeconds. A success callback removes the id and saves. The file is raw or
 * encrypted depending on DebugSettings.useRawUserFiles, checked the same way in Init, Save and
 * Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ExternalAchievementService : MonoSingleton<ExternalAchievementService> {
	public string pathProgressDirectory { get; private set; }
	public string pathProgressFile      { get; private set; }

	const float retrySeconds = 60f;

	/// <summary>
	/// Used as a set: the code here only tests and removes its keys, which are external achievement
	/// ids.
	/// </summary>
	Dictionary<string, object>  pendingAchievementUnlocksSet = new Dictionary<string, object>();
	DateTime                    latestRetryTime              = DateTime.MinValue;

	protected override void Init () {
		DontDestroyOnLoad(gameObject);
		pathProgressDirectory = Path.Combine(Paths.DocumentsPath, "Progress");
		
		// Raw and encrypted files get different file names, so switching the setting never reads
		// one format as the other.
		if(DebugSettings.instance.useRawUserFiles) {
			pathProgressFile = Path.Combine(pathProgressDirectory, "pending_ext_ach.json");
		} else {
			pathProgressFile = Path.Combine(pathProgressDirectory, "pending_ext_ach.msm2");
		}
		Load();
		VerifyAchievements();
	}

	public void VerifyAchievements () {}

	bool UnlockExternalAchievement (string externalAchievementId, bool displayIt) {
		return false;
	}

	void GooglePlayUnlockSucceeded (string externalAchievementId, bool newlyUnlocked) {
		ExternalUnlockSucceeded(externalAchievementId);
	}

	void GooglePlayUnlockFailed (string externalAchievementId, string error) {
		Debug.LogError("Failed to externally unlock achievement: " + externalAchievementId + " due to: " + error);
	}

	void ExternalUnlockSucceeded (string externalAchievementId) {
		// Saves only when an id was actually removed.
		if (pendingAchievementUnlocksSet.ContainsKey(externalAchievementId)) {
			pendingAchievementUnlocksSet.Remove(externalAchievementId);
			Save();
		}
	}

	void Update () {
		// No retries happen while low-resource mode is on.
		if (MonoSingleton<TurboNet>.instance.useLowResources) return;

		if (pendingAchievementUnlocksSet.Count > 0 && isSignedIn) {
			DateTime now = DateTime.UtcNow;
			if (!TimeUtil.IsUpToDate(now, latestRetryTime, retrySeconds)) {
			
				// Stamped before the pass, so the retrySeconds gate runs from the start of this
				// pass whatever its outcome.
				latestRetryTime = now;

				// The keys are copied first because a success callback can remove entries from the
				// dictionary while this loop runs.
				List<string> toBeUnlocked = new List<string>(pendingAchievementUnlocksSet.Keys);
				foreach (string externalAchievementId in toBeUnlocked) {
					// Will try to resubmit the achievement to the receiver, without showing it to the user
					UnlockExternalAchievement(externalAchievementId, false);
				}
			}
		}
	}

	bool isSignedIn { get { return GameService.Binding.isPlayerAuthenticated; } }

	public void Save() {
		try {
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict["pendingAchievementUnlocksSet"] = pendingAchievementUnlocksSet;

			Directory.CreateDirectory(pathProgressDirectory);
			if(DebugSettings.instance.useRawUserFiles) {
				MutableDictionary dictMutable = new MutableDictionary(dict);
				dictMutable.SaveToFile(pathProgressFile);
			} else {
				ZipUtil.SaveJSONEncrypted(dict, pathProgressFile);
			}

		} catch(Exception err) {
			Debug.LogError("Could not save ExternalAchievementsService: " + err);
		}
	}

	public void Load() {
		try {
			MutableDictionary filedDict = null;
			// A missing file keeps the current pending set, and a read or cast error is logged and
			// keeps it too.
			if(File.Exists(pathProgressFile)) {
				try {
					if(DebugSettings.instance.useRawUserFiles) {
						filedDict = new MutableDictionary(pathProgressFile);
					} else {
						filedDict = new MutableDictionary(ZipUtil.LoadJSONEncrypted(pathProgressFile));
					}
					if(filedDict.HasKey("pendingAchievementUnlocksSet")) {
						MutableDictionary unlocks = (MutableDictionary)filedDict["pendingAchievementUnlocksSet"];
						// Uses the loaded table directly as the pending set.
						pendingAchievementUnlocksSet = unlocks.hashtable;
					}
				} catch(Exception err) {
					Debug.LogException(err);
				}
			}
		} catch (Exception err) {
			Debug.LogError("Could not load ExternalAchievementsService, \nException: " + err);
		}
	}
}
