/*
 * Tracks which Facebook and Twitter friends have been followed on the server, persisting them to a
 * JSON file at savePath and reloading it on construction. Poll drives the work: it forwards
 * polling to an in-flight client, retries after RetrySeconds following a failure, and otherwise
 * calls UpdateFollowingNow until every ready list is sent, then again when a friend manager
 * reports a newer list. UpdateFollowingNow fills per-network batches of unfollowed ids, and
 * SendBatch posts them with "setfollowing". On success the ids join the followed sets and are
 * saved. The client field doubles as the busy flag and is cleared in the response callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasania.Net;
using UnityEngine;

public class FollowManager : Pollable {

	const float RetrySeconds = 10;
	const int MaxBatch = 30;
	/// <summary>
	/// Ids queued for the current request; cleared before each refill and after each response.
	/// </summary>
	List<string> facebookBatch = new List<string>();
	/// <summary>
	/// Ids the server accepted or the save file held; nothing here removes entries.
	/// </summary>
	HashSet<string> followedFacebookUsers = new HashSet<string>();

	List<string> twitterBatch = new List<string>();
	HashSet<string> followedTwitterUsers = new HashSet<string>();

	public User user;
	string savePath;

	AuthenticatedClient client = null;

	/// <summary>
	/// Set true at the start of each update and cleared when a friend list is not ready or a batch
	/// is sent, so it is only true after a pass with nothing left to send.
	/// </summary>
	public bool allFollowingsCompleted { get; private set; }
	public bool lastRequestFailed { get; private set; }

	DateTime lastUpdateTime = DateTime.MinValue;

	FacebookFriendManager facebookFriendManager = null;
	TwitterFriendManager twitterFriendManager = null;

	public FollowManager(string savePath) {
		this.savePath = savePath;
		Load();
	}

	public void SetFacebookFriendManager(FacebookFriendManager manager) {
		this.facebookFriendManager = manager;
	}

	public void SetTwitterFriendManager(TwitterFriendManager manager) {
		this.twitterFriendManager = manager;
	}

	public void SetGameCenterFriendManager(DummyFriendManager manager) {
	}

	/// <summary>
	/// Counts as followed if the id was accepted earlier or the friend manager currently lists it
	/// as a friend.
	/// </summary>
	public bool IsFollowingFacebookUser(string facebookId) {
		if (followedFacebookUsers.Contains(facebookId)) {
			return true;
		}

		if (facebookFriendManager != null && facebookFriendManager.IsFriend(facebookId)) {
			return true;
		}

		return false;
	}

	public bool IsFollowingTwitterUser(string twitterId) {
		if (followedTwitterUsers.Contains(twitterId)) {
			return true;
		}

		if (twitterFriendManager != null && twitterFriendManager.IsFriend(twitterId)) {
			return true;
		}

		return false;
	}

	public string GetFacebookName(string facebookId) {
		return facebookFriendManager == null
			? null
			: facebookFriendManager.GetFriendName(facebookId);
	}

	public string GetTwitterHandle(string twitterId) {
		return twitterFriendManager == null
			? null
			: twitterFriendManager.GetFriendName(twitterId);
	}

	void UpdateFacebookFollowing() {
		facebookBatch.Clear();
		var facebookFriendIds = facebookFriendManager.GetFriendIds();
		if (facebookFriendIds == null) {
			return;
		}

		// Takes at most 30 ids per pass, skipping followed ones; with 50 friends of which 10 are
		// followed, the first 30 new ids in list order go out and the other 10 wait for a later
		// pass.
		for (var i = 0; i < facebookFriendIds.Count && facebookBatch.Count < MaxBatch; i++) {
			var id = facebookFriendIds[i];
			if (followedFacebookUsers.Contains(id)) {
				continue;
			}

			facebookBatch.Add(id);
		}
	}

	void UpdateTwitterFollowing() {
		twitterBatch.Clear();
		var twitterFriendIds = twitterFriendManager.GetFriendIds();
		if (twitterFriendIds == null) {
			return;
		}

		for (var i = 0; i < twitterFriendIds.Count && twitterBatch.Count < MaxBatch; i++) {
			var id = twitterFriendIds[i];
			if (followedTwitterUsers.Contains(id)) {
				continue;
			}

			twitterBatch.Add(id);
		}
	}

	void SendBatch() {
		// Reuses an in-flight client or creates one; if none can be created, the batches stay
		// queued and nothing is sent.
		client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient(user);
		if (client == null) {
			return;
		}

		// Stamped before sending so the retry delay in Poll and the change check in
		// DidFriendListChange measure from this attempt.
		lastUpdateTime = DateTime.UtcNow;

		var data = new Dictionary<string, object>();
		data["facebookIds"] = facebookBatch;
		data["twitterIds"] = twitterBatch;

		Debug.Log("Follow " + facebookBatch.Count + " Facebook and " + twitterBatch.Count + " Twitter friends.");

		client.SendRequest("setfollowing", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status) {
			// Clearing client first marks the manager idle again for Poll and UpdateFollowingNow.
			client = null;

			if (success) { 
				try {
					// Reading processedUsers makes a response without it throw into the catch,
					// which turns the call into a failure.
					var processedUsers = responseData.GetRequiredValue<List<object>>("processedUsers");

					for (var i = 0; i < facebookBatch.Count; i++) {
						followedFacebookUsers.Add(facebookBatch[i]);
					}

					for (var i = 0; i < twitterBatch.Count; i++) {
						followedTwitterUsers.Add(twitterBatch[i]);
					}
				}
				catch (Exception ex) {
					Debug.LogException(ex);
					Debug.LogError("Failed to read response from \"setfollowing\":\n" + JSON.Serialize(responseData));
					success = false;
				}

				if (success) {
					Save();
				}
			}

			// Both batches are cleared on success and failure, so a failed send is rebuilt from
			// the friend lists on retry.
			lastRequestFailed = !success;
			twitterBatch.Clear();
			facebookBatch.Clear();			
		});
	}

	public void Save() {
		try {	
			var facebookList = followedFacebookUsers.ToList();
			var twitterList = followedTwitterUsers.ToList();

			var data = new Dictionary<string, object>(); 
			data["followed facebook users"] = facebookList;
			data["followed twitter users"] = twitterList;

			// Creates the parent directory first so saving works when it does not exist yet.
			Directory.CreateDirectory(Path.GetDirectoryName(savePath));
			JSON.SaveToFile(savePath, data);
		}
		catch (Exception ex) {
			Debug.LogError("Could not save FollowManager: " + ex);
		}
	}

	/// <summary>
	/// A missing file leaves the sets empty; a corrupt file or non-string entry is logged, keeping
	/// any ids added before the failure.
	/// </summary>
	void Load() {
		try {
			if (!File.Exists(savePath)) {
				return;
			}

			var saveData = JSON.LoadFromFile(savePath);

			var facebookList = saveData.GetRequiredValue<List<object>>("followed facebook users");
			var twitterList = saveData.GetRequiredValue<List<object>>("followed twitter users");

			for (var i = 0; i < facebookList.Count; i++) {
				var friendId = (string)facebookList[i];
				followedFacebookUsers.Add(friendId);
			}

			for (var i = 0; i < twitterList.Count; i++) {
				var friendId = (string)twitterList[i];
				followedTwitterUsers.Add(friendId);
			}
		}

		catch (Exception ex) {
			Debug.LogException(ex);
			Debug.LogError("Couldn't load follow manager from " + savePath);
		}
	}

	public void Poll() {
		if (client != null) {
			// busy sending a request
			client.Poll();
		}
		else if (lastRequestFailed) {
			// Retries only once IsUpToDate reports the last attempt older than RetrySeconds (10
			// s).
			if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastUpdateTime, RetrySeconds)) {
				UpdateFollowingNow();
			}
		}
		else if (!allFollowingsCompleted) {
			UpdateFollowingNow();
		}
		else if (DidFriendListChange()) {
			UpdateFollowingNow();
		}
	}

	bool DidFriendListChange() {
		var now = DateTime.UtcNow;

		// A list counts as changed when its manager updated it after the last stamp, or when
		// lastUpdateTime lies in the future, as after the clock is set back.
		if (facebookFriendManager != null && facebookFriendManager.IsFriendListComplete()) {
			if (facebookFriendManager.friendsLastUpdated > lastUpdateTime
				|| lastUpdateTime > now
			) {
				return true;
			}
		}

		if (twitterFriendManager != null && !twitterFriendManager.IsUpdatingFriendList()) {
			if (twitterFriendManager.friendsLastUpdated > lastUpdateTime
				|| lastUpdateTime > now
			) {
				return true;
			}
		}

		return false;
	}

	public void UpdateFollowingNow() {
		// if busy, do nothing
		if (client != null) {
			return;
		}

		// Assume completion, then let each unready list or any pending batch clear the flag.
		allFollowingsCompleted = true;

		// get friend ids
		if (facebookFriendManager != null) {
			if (facebookFriendManager.IsFriendListComplete()) {
				UpdateFacebookFollowing();
			}
			else {
				allFollowingsCompleted = false;
			}
		}

		if (twitterFriendManager != null) {
			if (!twitterFriendManager.IsUpdatingFriendList()) {
				UpdateTwitterFollowing();
			}
			else {
				allFollowingsCompleted = false;
			}
		}

		// send
		if (facebookBatch.Any() || twitterBatch.Any()) {			
			allFollowingsCompleted = false;
			SendBatch();
		}

		if (allFollowingsCompleted) {
			// Only a pass with nothing to send stamps the time here; a send stamps it in
			// SendBatch.
			lastUpdateTime = DateTime.UtcNow;
		}
	}

	public bool SetRealNameIfFriend(
		string facebookId,
		string twitterId,
		string twitterHandle,
		ref string realName
	) {
		string facebookName = null;
		var success = false;

		if (facebookId != null && IsFollowingFacebookUser(facebookId)) {
			success = true;
			facebookName = GetFacebookName(facebookId);
		}

		if (facebookName == null && twitterId != null && IsFollowingTwitterUser(twitterId)) {
			success = true;
			twitterHandle = GetTwitterHandle(twitterId) ?? twitterHandle;
			if (twitterHandle != null) {
				facebookName = ("@" + twitterHandle);
			}
		}

		realName = success ? (facebookName ?? realName) : null;
		return success;
	}
}
