/*
 * Keeps a set of registered synchronizable objects and the wallet in step with the server's copy
 * of the user data, driven each frame by Update. Local changes flagged needsUpload are gathered by
 * GetDataToUpload and sent by UploadUserData and SendUserData on a timer. GotSessionFromServer,
 * when given the server's current owner id and timestamp, decides whether another device has
 * written newer data. If it has, StartSessionRetake resets transfer state and retakeStage moves
 * through download, user prompt (ApplyDownloadedUserData), application (ApplyUserData) and
 * TakeOverSession, which claims ownership so this device may upload again. The owner id, the
 * takeover flag, the last server owner and the timestamp persist in a JSON file through Save and
 * Load, which Init runs first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;
using System.IO;
using UnityEngine;

public class Synchronizer : MonoSingleton<Synchronizer> {
	/// <summary>
	/// Per-install id, generated in Init when none was loaded. It is sent with uploads and takeover
	/// requests, and GotSessionFromServer compares it with the server owner id to tell this
	/// device's writes from another's.
	/// </summary>
	public string ownerId;

	/// <summary>
	/// Steps for taking the session back from another writer. DownloadUserData fetches without
	/// applying. ShowAlert waits for ApplyDownloadedUserData to show the popup, and
	/// WaitForUserInput waits on that popup's OK button. TakeOverSessionLater waits for local data
	/// to upload, and TakeOverSession sends the takeover request. None means normal periodic
	/// uploading.
	/// </summary>
	protected enum RetakeStage {
		None,
		DownloadUserData,
		ShowAlert,
		WaitForUserInput,
		TakeOverSessionLater,
		TakeOverSession
	}
	/// <summary>
	/// While this is false, each path that could go straight to TakeOverSession goes to
	/// TakeOverSessionLater instead, so the takeover waits until there are local changes.
	/// </summary>
	static readonly bool takeOverSessionImmediately = false;
	/// <summary>
	/// Set when the server reports this version as blocked. It stops periodic uploads and makes
	/// Update show the update popup once. Nothing in this class clears it.
	/// </summary>
	public bool isGameVersionBlocked {
		get;
		private set;
	}

	protected AuthenticatedClient authenticatedClient;
	bool didShowGameVersionBlocked;
	/// <summary>
	/// Keyed by each object's identifier, so adding a second object with the same identifier
	/// replaces the first.
	/// </summary>
	readonly Dictionary<string,Synchronizable> synchronizables = new Dictionary<string,Synchronizable>();

	/// <summary>
	/// Makes the load-failure check run once per run of the app. It is set only after the UI is
	/// idle enough for the check to go ahead.
	/// </summary>
	bool didCheckFailToLoad;
	/// <summary>
	/// Records that a load failure was found. It switches the popup text and makes the next applied
	/// download return to None instead of taking over the session.
	/// </summary>
	bool didFailToLoad;

	/// <summary>
	/// Seconds of realtimeSinceStartup. An upload is due when this value plus the wait is below the
	/// current time, so moving this value back in time is how Init, Update and SynchronizeSoon
	/// schedule uploads.
	/// </summary>
	float lastUserDataUploadAttempt;
	/// <summary>
	/// Stays true from a send until a successful response, so after a failure the shorter retry
	/// interval applies.
	/// </summary>
	bool isTryingToUploadUserData;
	bool isUploadingUserData;
	const float secondsBetweenUserDataUploads = 30.0f;
	const float retrySecondsBetweenUserDataUploads = 10.0f;
	const float waitSecondsAfterUseLowResources = 2;

	bool isDownloadingUserData;
	DateTime lastUserDataDownloadAttempt;
	/// <summary>
	/// Response kept during a retake, between the download and the user's confirmation in
	/// ApplyDownloadedUserData.
	/// </summary>
	IDictionary<string,object> downloadedUserData;
	string serverOwnerId;
	
	/// <summary>
	/// The server user-data timestamp last seen. It is sent as lastTimestamp when taking over, and
	/// a different value from another owner triggers a retake.
	/// </summary>
	protected long serverTimestamp;
	bool isTakingOverSession;
	DateTime lastTakeOverSessionAttempt;
	/// <summary>
	/// ApplyUserData resets this to 0 to force an early check.
	/// </summary>
	float lastNewUserDataCheck;
	const float secondsBetweenNewUserDataChecks = 120.0f;

	protected RetakeStage retakeStage = RetakeStage.None;
	const float secondsBetweenAttempts = 10;

	/// <summary>
	/// Sent with uploads and takeovers. A saved file holding a lower number makes Load start a
	/// retake.
	/// </summary>
	const long currentGameVersionNumber = 4503616807241915L;

	/// <summary>
	/// True while downloaded data waits for the popup or for the user's answer.
	/// </summary>
	public bool needsToApplyNewData {
		get {
			return retakeStage == RetakeStage.ShowAlert || retakeStage == RetakeStage.WaitForUserInput;
		}
	}

	const string debugGroup = "synchronizer";

	static Action<MessagePopup,string> popupDelegate;
	static Action<ResponseStatus, string> onFailureDelegate;
	static SceneLoader.OnDoneLoadingDelegate onDoneLoadSceneDelegate;

	public string saveFilePath {
		get;
		protected set;
	}

	/// <summary>
	/// The identifier becomes the dictionary key, so it must not be null.
	/// </summary>
	public void AddSynchronizeable(Synchronizable synchronizeable) {
		if (DebugSettings.hasInstance) {
			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Adding synchronizable \""+synchronizeable.identifier+"\"");
		}
		var key = synchronizeable.identifier;
		synchronizables[key] = synchronizeable;
	}

	public void RemoveSynchronizeable(Synchronizable synchronizeable) {
		if (DebugSettings.hasInstance) {
			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Removing synchronizable \""+synchronizeable.identifier+"\"");
		}
		RemoveSynchronizeable(synchronizeable.identifier);
	}

	public void RemoveSynchronizeable(string identifier) {
		// Removing an identifier that isn't registered does nothing.
		synchronizables.Remove(identifier);
	}

	protected override void Init() {
		// The path must be set before Load, which reads from it.
		saveFilePath = Path.Combine(Paths.DocumentsPath,"synchronizer.json");
		// Example: with the 30-second interval, the last attempt is put at start − 27, so the
		// first upload is due once 3 seconds have passed.
		lastUserDataUploadAttempt = Time.realtimeSinceStartup - secondsBetweenUserDataUploads + 3.0f; // wait 3 seconds after app start
		Load ();
		// A fresh install, or a file without an id, gets a new id that is saved at once so later
		// runs keep it.
		if (string.IsNullOrEmpty(ownerId)) {
			ownerId = UUID.Generate();
			Save();
		}
		// Keeps the timers and the retake stage alive across scene loads.
		DontDestroyOnLoad(gameObject);
	}

	void Update() {
		TurboNet turboNet = TurboNet.instance;

		// While low-resource mode lasts, this runs every frame and holds the last attempt at no
		// earlier than now − 28. The next upload therefore comes at least 2 seconds after the mode
		// ends.
		if (turboNet.useLowResources) {
			// wait a bit after app deserialized from sleep
			lastUserDataUploadAttempt = Mathf.Max(lastUserDataUploadAttempt,Time.realtimeSinceStartup - secondsBetweenUserDataUploads + waitSecondsAfterUseLowResources);
			return;
		}

		// Runs before the authentication check, so load failures are reported even when logged
		// out.
		if (!didCheckFailToLoad) {
			UpdateFailedToLoad();
		}

		if (!TurboNet.instance.IsAuthenticated()) {
			return;
		}

		if (isGameVersionBlocked) {
			UpdateGameVersionBlocked();
		}

		if (authenticatedClient != null) {
			authenticatedClient.Poll();
		}

		// Asks for server time at most every 120 seconds and lazily creates the shared client. The
		// check fires once realtimeSinceStartup passes lastNewUserDataCheck + 120.
		if (lastNewUserDataCheck + secondsBetweenNewUserDataChecks < Time.realtimeSinceStartup) {
			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Checking for new user data");
			authenticatedClient = authenticatedClient ?? turboNet.InstantiateAuthenticatedClient();
			authenticatedClient.GetServerTime();
			lastNewUserDataCheck = Time.realtimeSinceStartup;
		}

		if (retakeStage == RetakeStage.None) {
			if (isGameVersionBlocked) {
				// don't try to synchronize
			}
			else {
				// Example: if the last attempt was at 100 s and a send is still failing, the retry
				// comes after 110 s; otherwise the next upload comes after 130 s.
				float waitTime = isTryingToUploadUserData ? retrySecondsBetweenUserDataUploads : secondsBetweenUserDataUploads;
				if (!isUploadingUserData && (lastUserDataUploadAttempt + waitTime) < Time.realtimeSinceStartup) {
					UploadUserData();
				}
			}
		}
		else {
			// During a retake, periodic uploads stop and the stage machine runs instead.
			PollSessionRetake();
		}
	}

	/// <summary>
	/// Waits, without marking the check done, until no scene load, menu transition or popup is
	/// active. Only the first failing synchronizable key is named, and the wallet is appended, e.g.
	/// "Failed to load progress wallet". Dismissing the alert while logged in starts a retake from
	/// the last known server owner and timestamp, so server data can replace the broken local data.
	/// </summary>
	void UpdateFailedToLoad() {

		// many scenes call this every frame until loaded, so let it wait a few frames
		if (SceneLoader.isLoading || !MenuSystem.hasInstance || MenuSystem.instance.IsTransitioning() || !PopupSystem.instance.IsEmpty()) {
			return;
		}
		
		bool anyFailedToLoad = false;
		string failureNames = string.Empty;

		foreach (var kv in synchronizables) {
			var synchronizable = kv.Value;
			if (synchronizable.didLoadFail) {
				anyFailedToLoad = true;
				failureNames += " ";
				failureNames += kv.Key;
				break;
			}
		}

		if (Wallet.instance.didLoadFail) {
			failureNames += " wallet";
			anyFailedToLoad = true;
		}

		if (anyFailedToLoad) {
			didFailToLoad = anyFailedToLoad;

			var alertMessage = "Failed to load" + failureNames;
			var alertTextKey = TurboNet.instance.IsAuthenticated() ? "ALERT_SYNCHRONIZER_FAILEDTOLOAD_LOGGED_IN" : "ALERT_SYNCHRONIZER_FAILEDTOLOAD";
			Alert.ShowError(Language.GetTranslatedText("ALERT_SYNCHRONIZER_FAILEDTOLOAD_CAPTION"), Language.GetTranslatedText(alertTextKey), alertMessage, Alert.Type.OkDetails, () => {
				if (TurboNet.instance.IsAuthenticated()) {
					StartSessionRetake(serverOwnerId, serverTimestamp);
				}
			});
		}

		didCheckFailToLoad = true;
	}

	/// <summary>
	/// Shown once per run. The update button opens the store link and leaves the popup up; any
	/// other action, including the close button, pops it.
	/// </summary>
	void UpdateGameVersionBlocked() {
		// don't show this alert more than once
		if (didShowGameVersionBlocked) {
			return;
		}

		// many scenes call this every frame until loaded, so let it wait a few frames
		if (SceneLoader.isLoading || MenuSystem.instance.IsTransitioning() || !PopupSystem.instance.IsEmpty()) {
			return;
		}

		didShowGameVersionBlocked = true;

		var popup = PopupSystem.instance.CreatePopup<MessagePopup>("MessagePopup");
		popup.caption = Language.GetTranslatedText("ALERT_SYNCHRONIZER_BLOCKEDGAMEVERSION_CAPTION");
		popup.message = Language.GetTranslatedText("ALERT_SYNCHRONIZER_BLOCKEDGAMEVERSION_TEXT");
		popup.AddButton(Language.GetTranslatedText("BUTTON_UPDATE_NOW"),"update");
		// NOTE: not showing 'not now' because user can update from settings and this is less likely to be ignored
		popup.EnableCloseButton(true);
		popup.popupDelegate = (MessagePopup thisPopup, string action) => {
			if (action == "update") {
				Application.OpenURL(Game.appStoreUrl);
			}
			else {
				PopupSystem.instance.Pop();
			}
		};

		PopupSystem.instance.Push(popup);
	}

	/// <summary>
	/// Returns true only when local earned cash is higher than the downloaded wallet's and local
	/// completed career tracks are not fewer. Example: local cash 500 against server 300, with 4
	/// tracks each, keeps local; with 5 tracks on the server, it accepts the server. A missing
	/// singleton, an unregistered or absent progress key, a null wallet or any exception (such as a
	/// missing cash entry) returns false, meaning accept the server data.
	/// </summary>
	bool IsLocalGameProgressBetter(IDictionary<string,object> newData, Wallet.WalletData newWallet) {
		if (!GameProgress.hasInstance) {
			return false;
		}
		if (!Wallet.hasInstance) {
			return false;
		}
		var gameProgess = GameProgress.instance;
		var wallet = Wallet.instance;
		// don't accept data that appears to be progression losing
		try {
			// if game progress synchronizable is new then don't check
			if (!synchronizables.ContainsKey(gameProgess.identifier)) {
				return false;
			}
			if (!newData.ContainsKey(gameProgess.identifier)) {
				return false;
			}
			if (newWallet == null) {
				return false;
			}
			var newEarnedCash = newWallet.virtualGoods.earnedCurrencies[Currency.Cash];
			var oldEarnedCash = wallet.GetEarnedCurrency(Currency.Cash);
			if (oldEarnedCash > newEarnedCash) {
				// suspicious! Need other indicators to verify!
				var newDataJson = (string)newData[gameProgess.identifier];
				var newDataObj = JSON.DeserializeString(newDataJson);
				GameProgress.Progress newProgress = GameProgress.GetProgressFromDictionary(newDataObj);
				int newNumTracksCompleted = newProgress.CountCompletedCareerTracks();
				int oldNumTracksCompleted = MonoSingleton<GameProgress>.instance.progress.CountCompletedCareerTracks();
				if (oldNumTracksCompleted >= newNumTracksCompleted) {
					DebugLog.Log(debugGroup,DebugLog.Level.Info,"<color=red>Keep local data because oldEarnedCash="+oldEarnedCash+" newEarnedCash="+newEarnedCash+" oldNumTracksCompleted="+oldNumTracksCompleted+" newNumTracksCompleted="+newNumTracksCompleted+"</color>");
					return true;
				}
			}
		}
		catch(Exception exc) {
			Debug.LogException(exc);
		}
		return false;
	}

	/// <summary>
	/// Expects responseData["data"] to be a dictionary of JSON strings keyed by identifier, with an
	/// optional "wallet" dictionary. readCommand tracks the current step, so the wrapped exception
	/// passed to Bailout names where it failed. serverOwnerId is null when called from
	/// DownloadUserData.
	/// </summary>
	protected void ApplyUserData (IDictionary<string,object> responseData, string serverOwnerId) {
		DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=green>Applying user data from server</color>");
		
		var readCommand = "read downloaded data";

		try {
			var responseDataDict = (Dictionary<string,object>)responseData["data"];
			Wallet.WalletData newWallet = null;
			if (responseData.ContainsKey("wallet")) {
				var walletDataDict = (Dictionary<string,object>)responseData["wallet"];
				newWallet = Wallet.WalletData.FromDictionary(walletDataDict);
			}
			var isLocalGameProgressBetter = false;
			// The "drasania-overwrite" owner id skips the progress-loss check, so that server data
			// always replaces local data even when local looks further ahead.
			if (serverOwnerId != "drasania-overwrite" && IsLocalGameProgressBetter(responseDataDict,newWallet) ) {
				// suspicious! Don't overwrite local data!
				isLocalGameProgressBetter = true;
				// Keeps local data and flags every synchronizable for upload, so the local copy is
				// pushed back over the server's.
				foreach (var kv in synchronizables) {
					var key = kv.Key;
					var synchronizable = kv.Value;
					synchronizable.needsUpload = true;
				}
			}
			else {
				foreach (var kv in synchronizables) {
					var key = kv.Key;
					var synchronizable = kv.Value;
					readCommand = "read " + key;
					// Load failures are cleared for every synchronizable, including unchanged
					// ones, so they become uploadable again.
					synchronizable.didLoadFail = false;
					// A key that is missing or null in the response leaves that synchronizable as
					// it is.
					if (!responseDataDict.ContainsKey(key) || responseDataDict[key] == null) {
						DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Keeping <color=green>"+key+"</color> unchanged");
						continue;
					}
					DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Overwriting <color=lightblue>"+key+"</color>");
					var serializedData = (string)responseDataDict[key];
					var deserializedData = JSON.DeserializeString(serializedData);
					synchronizable.FromDictionary(deserializedData);
					// Cleared so the copy just applied is not sent straight back.
					synchronizable.needsUpload = false;
				}
			}
			readCommand = "merge wallet";
			if (newWallet != null) {
				var wallet = Wallet.instance;
			
				DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Merging <color=lightblue>wallet</color>");
				wallet.didLoadFail = false;
				// The flag tells the wallet merge whether local data was kept.
				wallet.Merge(newWallet,isLocalGameProgressBetter);
			
				readCommand = "save wallet";
				wallet.Save();
			}
			// When local data was kept nothing is rewritten; otherwise only keys present in the
			// response are saved.
			if (!isLocalGameProgressBetter) {
				foreach (var kv in synchronizables) {
					var key = kv.Key;
					readCommand = "save " + key;
					if (responseDataDict.ContainsKey(key)) {
						kv.Value.Save();
					}
				}
			}
		}
		catch(Exception exc) {
			var newExc = new Exception("Failed to " + readCommand + " when applying user data from server",exc);
			Bailout.Bail(newExc);
		}

		Analytics.instance.UpdateAllSwrveUserProperties();
		// A reset to 0 makes Update check again on the next authenticated frame, once the run is
		// past its first 120 seconds.
		lastNewUserDataCheck = 0; // check for new data soon that may have been server updated on another device during the download
	}

	/// <summary>
	/// Uses the given client or, when authenticated, the shared one, created lazily. It requests
	/// every registered key. With shouldApplyData, the response is applied, the stage goes to
	/// TakeOverSessionLater and the state is saved. Without it, the response is stored for
	/// ApplyDownloadedUserData. When sync is disabled in debug settings, onSuccess runs without any
	/// request.
	/// </summary>
	public void DownloadUserData(Client client = null, Action onSuccess = null, Action<ResponseStatus,string> onFailure = null, bool shouldApplyData = true) {
		// Stamped before any early return, so PollSessionRetake's 10-second spacing also counts
		// attempts that found no client.
		lastUserDataDownloadAttempt = DateTime.UtcNow;

		if (!DebugSettings.instance.syncWithTurboCloud) {
			UnityEngine.Debug.Log("<b>Ignoring synchronization</b> because TurboCloud sync is disabled.");
			if (onSuccess != null) {
				onSuccess();
			}
			return;
		}
		
		if (TurboNet.instance.IsAuthenticated()) {
			client = client ?? ((authenticatedClient = authenticatedClient ?? TurboNet.instance.InstantiateAuthenticatedClient()));
		}

		if (client == null) {
			if (onFailure != null) {
				onFailure(ResponseStatus.FAILED,"No client available");
			}
			return;
		}
		
		DebugLog.Log(debugGroup,DebugLog.Level.Info,"Fetching user data from server");

		IDictionary<string,object> input = new Dictionary<string,object>();
		input["keys"] = new List<string>(synchronizables.Keys);

		isDownloadingUserData = true;
		client.SendRequest(
			"getuserdata",
			input,
			(IDictionary<string,object> responseData, bool success, ResponseStatus status) => {
				
				// Cleared first so PollSessionRetake can retry after any outcome.
				isDownloadingUserData = false;
				
				try {
					if (responseData.ContainsKey("userDataTimestamp")) {
						// The timestamp changes only when the key is present; an unreadable value
						// is reported through onFailure and nothing is applied.
						serverTimestamp = responseData.GetValue<long>("userDataTimestamp",0);
					}
				}
				catch(Exception exc) {
					UnityEngine.Debug.LogException(exc);
					if (onFailure != null) {
						onFailure(status,exc.Message);
					}
					return;
				}
				
				if (success) {
					if (shouldApplyData) {
						ApplyUserData(responseData,null);
						if (takeOverSessionImmediately) {
							retakeStage = RetakeStage.TakeOverSession;
						}
						else {
							retakeStage = RetakeStage.TakeOverSessionLater;
							DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Will take over user data session later");
						}
						Save();
					}
					else {
						downloadedUserData = responseData;
					}

					if (onSuccess != null) {
						onSuccess();
					}
				}
				else {
					// The fallback text is used when the server sent no message.
					var errorMessage = responseData.GetValue<string>("errorMessage","MISSING ERROR MESSAGE!");
					DebugLog.Log(debugGroup,DebugLog.Level.Warning,"User data download failed: {0}",errorMessage);
					if (onFailure != null) {
						onFailure(status,errorMessage);
					}
				}
			}
		);
	}

	/// <summary>
	/// Mathf.Min only ever moves the upload earlier. Example: at 50 s with the last attempt at 45
	/// s, the candidate is 50 − 30 + 2 = 22, so the upload fires after 52 s instead of 75 s.
	/// </summary>
	public void SynchronizeSoon() {
		// will cause synchronize to occur after 2 seconds if app was just opened
		var delaySeconds = 2.0f;
		lastUserDataUploadAttempt = Mathf.Min(lastUserDataUploadAttempt, Time.realtimeSinceStartup - secondsBetweenUserDataUploads + delaySeconds);
	}

	/// <summary>
	/// Skips the interval and the retake check, but not an upload already in flight.
	/// </summary>
	public void SynchronizeNow() {
		if (isUploadingUserData) {
			return;
		}
		UploadUserData();
	}

	/// <summary>
	/// The attempt time is stamped even when sync is off or nothing is pending, so Update does not
	/// retry every frame.
	/// </summary>
	void UploadUserData() {
		if (isUploadingUserData) {
			return;
		}
		lastUserDataUploadAttempt = Time.realtimeSinceStartup;
		
		if (!DebugSettings.instance.syncWithTurboCloud) {
			DebugLog.Log(debugGroup,DebugLog.Level.Info,"Ignoring synchronization because TurboCloud sync is disabled.");
			return;
		}

		var dataToUpload = new Dictionary<string,string>();

		bool hasSomethingToUpload = GetDataToUpload(ref dataToUpload);

		if (hasSomethingToUpload) {

			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Sending user data to server");
			
			var keysList = new List<string>(dataToUpload.Keys);
			
			IDictionary<string,bool> isPublicFlags = new Dictionary<string,bool>();
			// Flags are cleared before sending. SendUserData restores them on failure, and a
			// change made during the send sets a flag again, which the success path uses to skip
			// saving.
			for (int i = 0; i < keysList.Count; i += 1) {
				var key = keysList[i];
				var synchronizable = synchronizables[key];
				synchronizable.needsUpload = false;
				isPublicFlags[key] = synchronizable.isPublic;
			}

			try {
				IDictionary<string,object> input = new Dictionary<string,object>();
				input["data"] = dataToUpload;
				input["isPublic"] = isPublicFlags;

				var wallet = Wallet.instance;
				// The wallet is sent only when flagged and loaded; its flag is cleared now and
				// restored if the send fails.
				if (wallet.needsUpload && !wallet.didLoadFail) {
					var walletData = wallet.GetDataToUpload();
					input["wallet"] = walletData;
					wallet.needsUpload = false;
				}

				// Level, paragon, owner id and version go with every upload.
				var progress = PublicProfile.GetMe().progression;
				input["level"] = progress.level;
				input["paragon"] = progress.paragon;
				input["ownerId"] = ownerId;
				input["gameVersionNumber"] = currentGameVersionNumber;
				
				SendUserData(input,keysList);
			}
			catch(Exception exc) {
				DebugLog.Log(debugGroup,DebugLog.Level.Severe,"Failed to upload user data");
				UnityEngine.Debug.LogException(exc);
			}
		}
		else {
			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=green>Nothing to sync</color>");
		}
	}

	/// <summary>
	/// The response is ignored entirely if a retake began while the request was in flight.
	/// </summary>
	void SendUserData (IDictionary<string,object> input, List<string> uploadedKeys) {
		if (isUploadingUserData) {
			return;
		}

		isTryingToUploadUserData = true;
		isUploadingUserData = true;

		authenticatedClient = authenticatedClient ?? TurboNet.instance.InstantiateAuthenticatedClient();
		authenticatedClient.SendRequest(
			"setuserdata",
			input,
			(IDictionary<string,object> responseData, bool success, ResponseStatus status) => {
				
				isUploadingUserData = false;
				if (retakeStage != RetakeStage.None) {
					return;
				}

				if (success) {
					isTryingToUploadUserData = false;

					try {
						var didSetUserData = responseData.GetRequiredValue<bool>("didSetUserData");
						// The server refused the write, either because of a blocked version or
						// because another writer's data exists. In the second case only a log line
						// is written, and the flags cleared by UploadUserData are not restored.
						if (!didSetUserData) {
							var isGameVersionBlocked = responseData.GetRequiredValue<bool>("isGameVersionBlocked");
							if (isGameVersionBlocked) {
								SetGameVersionBlocked();
								Save();
							}
							else {
								DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=red>Server has updated user data</color>, must download");
							}
							return;
						}
						for (int i = 0; i < uploadedKeys.Count; i += 1) {
							var key = uploadedKeys[i];
							Synchronizable synchronizable;
							if (synchronizables.TryGetValue(key,out synchronizable)) {
								// don't save again if data has changed
								if (!synchronizable.needsUpload) {
									synchronizable.Save();
								}
							}
						}
						var wallet = Wallet.instance;
						// Saves when UploadComplete returns true or no wallet upload is pending,
						// passing the current flag.
						bool complete = wallet.UploadComplete() || !wallet.needsUpload;
						if (complete) {
							wallet.Save(wallet.needsUpload);
						}
						DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"User data successfully uploaded");
					}
					catch(Exception exc) {
						UnityEngine.Debug.LogException(exc);
					}
				}
				else {
					// On failure, every sent key and the wallet, if it was included, are flagged
					// again for the next attempt.
					var errorMessage = responseData.GetValue<string>("errorMessage","MISSING ERROR MESSAGE!");
					DebugLog.Log(debugGroup,DebugLog.Level.Warning,errorMessage);
					for (int i = 0; i < uploadedKeys.Count; i += 1) {
						Synchronizable synchronizable;
						if (synchronizables.TryGetValue(uploadedKeys[i],out synchronizable)) {
							synchronizable.needsUpload = true;
						}
					}
					if (input.ContainsKey("wallet")) {
						Wallet.instance.needsUpload = true;
					}
				}
			}
		);
	}

	/// <summary>
	/// A null dictionary makes GetDataToUpload return at the first pending item without serializing
	/// anything.
	/// </summary>
	bool hasDataToUpload {
		get {
			Dictionary<string,string> _ = null;
			return GetDataToUpload(ref _);
		}
	}

	/// <summary>
	/// Fills the dictionary with JSON strings keyed by identifier, or a null entry when
	/// AsDictionary returns null. Items whose load failed are skipped. The wallet is counted but
	/// not added, because UploadUserData sends it separately.
	/// </summary>
	bool GetDataToUpload(ref Dictionary<string,string> dataToUpload) {
		var wallet = Wallet.instance;
		var hasSomethingToUpload = false;
		
		if (wallet.needsUpload && !wallet.didLoadFail)
		{
			if (dataToUpload == null) {
				return true;
			}
			DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=green>wallet</color> needs to be uploaded...");
			hasSomethingToUpload = true;
		}

		foreach (var kv in synchronizables) {
			var key = kv.Key;
			var synchronizable = kv.Value;
			if (synchronizable.needsUpload && !synchronizable.didLoadFail) {
				if (dataToUpload == null) {
					return true;
				}
				var serverData = synchronizable.AsDictionary();
				dataToUpload[key] = serverData == null ? null : JSON.Serialize(serverData);
				DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=green>"+key+"</color> needs to be uploaded...");
				hasSomethingToUpload = true;
			}
		}

		return hasSomethingToUpload;
	}

	void Save() {
		try {
			var serializableData = new Dictionary<string,object>();
			serializableData["ownerId"] = ownerId;
			// True for both takeover stages, so a restart resumes the takeover.
			serializableData["shouldTakeOverSession"] = retakeStage == RetakeStage.TakeOverSession || retakeStage == RetakeStage.TakeOverSessionLater;
			serializableData["gameVersionNumber"] = currentGameVersionNumber;
			serializableData["serverOwnerId"] = serverOwnerId;
			serializableData["userDataTimestamp"] = serverTimestamp;
			JSON.SaveToFile(saveFilePath,serializableData);
		}
		catch(Exception exc) {
			UnityEngine.Debug.LogException(exc);
		}
	}

	/// <summary>
	/// A missing saved version reads as 0, so, like an older version, it starts a retake. A missing
	/// ownerId or shouldTakeOverSession throws and is only logged. The local serverOwnerId shadows
	/// the field, which is set only through StartSessionRetake.
	/// </summary>
	void Load() {
		try {
			if (File.Exists(saveFilePath)) {
				var dataInServerShouldTakeOverFormat = JSON.LoadFromFile(saveFilePath);
				ownerId = dataInServerShouldTakeOverFormat.GetRequiredValue<string>("ownerId");
				var shouldTakeOverSession = dataInServerShouldTakeOverFormat.GetRequiredValue<bool>("shouldTakeOverSession");
				var gameVersionNumber = dataInServerShouldTakeOverFormat.GetValue<long>("gameVersionNumber",0);
				var serverOwnerId = dataInServerShouldTakeOverFormat.GetValue<string>("serverOwnerId");
				serverTimestamp = dataInServerShouldTakeOverFormat.GetValue<long>("userDataTimestamp",0);
				if (gameVersionNumber < currentGameVersionNumber) {
					StartSessionRetake(serverOwnerId,serverTimestamp);
				}
				else if (shouldTakeOverSession) {
					if (takeOverSessionImmediately) {
						retakeStage = RetakeStage.TakeOverSession;
					}
					else {
						retakeStage = RetakeStage.TakeOverSessionLater;
						DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Will take over user data session later");
					}
				}
			}
		}
		catch(Exception exc) {
			UnityEngine.Debug.LogException(exc);
		}
	}

	/// <summary>
	/// The same owner means this device wrote last. A retake starts only from None or
	/// TakeOverSessionLater, so a download, prompt or takeover already under way is not restarted.
	/// </summary>
	public void GotSessionFromServer(string serverOwnerId, long serverTimestamp) {
		if (!TurboNet.instance.IsAuthenticated()) {
			return;
		}

		lastNewUserDataCheck = Time.realtimeSinceStartup;

		if (serverOwnerId == ownerId) {
			// ignore
			return;
		}
		if (this.serverTimestamp != serverTimestamp) {
			if (retakeStage == RetakeStage.None || retakeStage == RetakeStage.TakeOverSessionLater) {
				Debug.Log("<color=yellow>Must retake session</color> from " + serverOwnerId + " at " + serverTimestamp);
				StartSessionRetake(serverOwnerId,serverTimestamp);
			}
		}
	}

	/// <summary>
	/// Drops the shared client and clears the in-flight flags, so abandoned requests don't block
	/// new ones. MinValue times make the first download attempt immediate.
	/// </summary>
	void StartSessionRetake(string serverOwnerId, long timestamp) {
		authenticatedClient = null;
		isTryingToUploadUserData = false;
		isUploadingUserData = false;
		isDownloadingUserData = false;
		lastUserDataDownloadAttempt = DateTime.MinValue;
		isTakingOverSession = false;
		lastTakeOverSessionAttempt = DateTime.MinValue;
		downloadedUserData = null;
		this.serverOwnerId = serverOwnerId;
		this.serverTimestamp = timestamp;
		this.retakeStage = RetakeStage.DownloadUserData;
	}

	/// <summary>
	/// A failed download has an empty handler and is retried after 10 seconds. TakeOverSessionLater
	/// moves on only once local changes are pending. Takeover attempts are also spaced 10 seconds
	/// apart.
	/// </summary>
	protected void PollSessionRetake() {
		if (retakeStage == RetakeStage.DownloadUserData) {
			if (!isDownloadingUserData && !TimeUtil.IsUpToDate(DateTime.UtcNow,lastUserDataDownloadAttempt,secondsBetweenAttempts)) {
				DownloadUserData(
					authenticatedClient,
					() => {
						if (!DebugSettings.instance.syncWithTurboCloud) {
							return;
						}
						DebugLog.Log(debugGroup,DebugLog.Level.Info,"<color=green>New user data downloaded</color>");
						retakeStage = RetakeStage.ShowAlert;
					},
					(ResponseStatus status, string message) => {
					},
					false
				);
			}
		}
		else if (retakeStage == RetakeStage.TakeOverSessionLater) {
			if (hasDataToUpload) {
				retakeStage = RetakeStage.TakeOverSession;
			}
		}
		else if (retakeStage == RetakeStage.TakeOverSession) {
			if (!isTakingOverSession && !TimeUtil.IsUpToDate(DateTime.UtcNow,lastTakeOverSessionAttempt,secondsBetweenAttempts)) {
				TakeOverSession ();
			}
		}
	}

	/// <summary>
	/// True only while data waits and no scene load, menu or popup transition, open popup or
	/// activity popup is active.
	/// </summary>
	public bool isGoodTimeToApplyDownloadedUserData {
		get {
			if (!needsToApplyNewData) {
				return false;
			}
			if (SceneLoader.isLoading) {
				return false;
			}
			if (MenuSystem.instance.IsTransitioning()) {
				return false;
			}
			if (PopupSystem.instance.IsTransitioning()) {
				return false;
			}
			if (!PopupSystem.instance.IsEmpty()) {
				return false;
			}
			if (ActivityPopup.IsActive()) {
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Runs only from ShowAlert and moves to WaitForUserInput at once, so the popup is not pushed
	/// twice. OK applies the stored response with the server owner id. After a blocked version or a
	/// load failure it returns to None; otherwise it schedules a takeover, saves, and reloads the
	/// main menu.
	/// </summary>
	public void ApplyDownloadedUserData() {
		if (retakeStage != RetakeStage.ShowAlert) {
			return;
		}
		var popupSytem = PopupSystem.instance;
		var popup = popupSytem.CreatePopup<DownloadedProgressPopup>("DownloadedProgressPopup");
		popup.ShowOtherDeviceText(!didFailToLoad);
		popup.okButton.onClick = () => {
			var dataToApply = downloadedUserData;
			downloadedUserData = null;
			ApplyUserData(dataToApply,serverOwnerId);
			if (isGameVersionBlocked || didFailToLoad) {
				didFailToLoad = false;
				retakeStage = RetakeStage.None;
			}
			else if (takeOverSessionImmediately) {
				retakeStage = RetakeStage.TakeOverSession;
			}
			else {
				retakeStage = RetakeStage.TakeOverSessionLater;
				DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Will take over user data session later");
			}
			Save();

			SceneLoader.Load(Scenes.menuScene, () => {
				MenuSystem.instance.Push("MainMenu");
			}
			);
		}
		;
		popupSytem.Push(popup);
		retakeStage = RetakeStage.WaitForUserInput;
	}

	/// <summary>
	/// Sends the owner id, the known server timestamp and the version. Success with ownership ends
	/// the retake. A blocked version also ends it and marks the version blocked. Otherwise another
	/// device holds the session and a new retake starts from the returned owner and timestamp. A
	/// failed or unreadable response leaves the stage unchanged, so PollSessionRetake retries.
	/// </summary>
	public void TakeOverSession() {
		retakeStage = RetakeStage.TakeOverSession;
		authenticatedClient = authenticatedClient ?? TurboNet.instance.InstantiateAuthenticatedClient();
		IDictionary<string,object> input = new Dictionary<string,object>();
		input["ownerId"] = ownerId;
		input["lastTimestamp"] = serverTimestamp;
		input["gameVersionNumber"] = currentGameVersionNumber;
		isTakingOverSession = true;
		lastTakeOverSessionAttempt = DateTime.UtcNow;
		DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"Taking over user data session");
		authenticatedClient.SendRequest(
			"setuserdatasession",
			input,
			(IDictionary<string,object> responseData, bool success, ResponseStatus status) => {
				
				isTakingOverSession = false;
				
				if (success) {
					
					bool didTakeOwnership, isGameVersionBlocked;
					long lastTimestamp;
					string serverOwnerId;
					try {
						didTakeOwnership = responseData.GetRequiredValue<bool>("didTakeOwnership");
						lastTimestamp = responseData.GetRequiredValue<long>("lastTimestamp");
						isGameVersionBlocked = responseData.GetRequiredValue<bool>("isGameVersionBlocked");
						serverOwnerId = responseData.GetValue<string>("serverOwnerId");
					}
					catch(Exception exc) {
						UnityEngine.Debug.LogException(exc);
						return;
					}

					if (didTakeOwnership) {
						retakeStage = RetakeStage.None;
						Save();

						DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=green>Took over user data session successfully</color> at " + lastTimestamp);
					}
					else if (isGameVersionBlocked) {
						// app is out of date! cannot take session!
						SetGameVersionBlocked();
						retakeStage = RetakeStage.None;
						Save();
					}
					else {
						DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"<color=red>Another device has taken the session</color> at " + lastTimestamp + ", must download user data again");
						StartSessionRetake(serverOwnerId,lastTimestamp);
					}
				}
				else {
					var errorMessage = responseData.GetValue<string>("errorMessage","MISSING ERROR MESSAGE!");
					DebugLog.Log(debugGroup,DebugLog.Level.Warning,"Set user data session failed: {0}",errorMessage);
				}
			}
		);
	}

	void SetGameVersionBlocked() {
		DebugLog.Log(debugGroup,DebugLog.Level.Verbose,"This game version is <color=red>blocked from uploading user data</color>");
		isGameVersionBlocked = true;
	}

	/// <summary>
	/// Iterates over a copy, since changing a dictionary during foreach throws. The null test uses
	/// Unity's overloaded comparison, which also catches destroyed objects. The wallet is wiped and
	/// saved with true. Only the saved file is deleted, so ownerId and the other fields stay in
	/// memory.
	/// </summary>
	public void WipeAll() {
		Divisions.instance.Wipe();

		var synchronizablesCopy = new Dictionary<string,Synchronizable>(synchronizables);
		foreach (var kv in synchronizablesCopy) {
			var synchronizable = kv.Value;
			synchronizable.Wipe();
			
			if (synchronizable is MonoBehaviour) {
				var synchronizableMB = (MonoBehaviour)synchronizable;  
				if (synchronizableMB != null) {
					DestroyImmediate(synchronizableMB.gameObject);
				}
			}
		}

		Paths.DeleteAllUserFiles();

		var wallet = Wallet.instance;
		wallet.Wipe();
		wallet.Save(true);
		
		Paths.DeleteSafely(saveFilePath);

		DebugLog.Log(debugGroup,DebugLog.Level.Info,"All progress has been wiped from disk!");
	}	
}
