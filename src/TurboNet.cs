using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// The game's side of the online service: holds the signed-in user and the local scores, hands out
/// clients, owns the jam, event, leaderboard and friend managers and the server config and polls
/// them every frame (the event managers and the config from the first one).
/// The server address comes from DebugSettings.turbonetUrl when it is set.
/// </summary>
public class TurboNet : MonoSingleton<TurboNet>
{
	public const string protocolVersion = "0.7";

	public string facebookAppId = "000000000000000";

	private const string twitterConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";
	private const string twitterConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";

	private static readonly string[] jamAtlasTextures = { "jam_logo", "jam_billboard", "jam_billboard_peg" };
	private static readonly string[] jamStandaloneTextures = { "jam_background" };

	public User user { get; private set; }

	public string game { get; private set; }
	public string gameVersion { get; private set; }
	public string platform { get; private set; }

	/// <summary>
	/// The server's base address without a trailing slash.
	/// </summary>
	public string TurbonetUrl
	{
		get { return TNRequestHandler.turbonetUrl.TrimEnd('/'); }
	}

	/// <summary>
	/// Set while a race runs: background downloads wait until it is cleared.
	/// </summary>
	public bool useLowResources { get; set; }

	public JamManager jamManager { get; set; }
	public LeaderboardManager leaderboardManager { get; private set; }
	public Followings followings { get; private set; }
	public FollowManager followManager { get; private set; }
	public FacebookFriendManager facebookFriendManager { get; private set; }
	public PowerUserNotification powerUserNotification { get; set; }

	public JamEventManager jamEventManager
	{
		get { return m_jamEventManager ?? (m_jamEventManager = new JamEventManager(jamAtlasTextures, jamStandaloneTextures)); }
	}

	public GameEventManager gameEventManager
	{
		get { return m_gameEventManager ?? (m_gameEventManager = new GameEventManager()); }
	}

	public HumanOpponentDownloader humanOpponentDownloader
	{
		get { return m_humanOpponentDownloader ?? (m_humanOpponentDownloader = new HumanOpponentDownloader(InstantiateClient())); }
	}

	private JamEventManager m_jamEventManager;
	private GameEventManager m_gameEventManager;
	private HumanOpponentDownloader m_humanOpponentDownloader;
	private ServerConfigLoader serverConfig;

	private TwitterFriendManager twitterFriendManager;
	private DummyFriendManager googlePlayFriendManager;
	// Friend managers whose lists are kept on disk (saved now and whenever the game pauses).
	private readonly List<Pollable> savedFriendManagers = new List<Pollable>();

	private LocalScores localScores;
	private readonly FailureSolver failureSolver = new FailureSolver();

	private readonly List<Client> polledClients = new List<Client>();
	private TwitterAutoLogin twitterAutoLogin;
	private GooglePlayAutoLogin googlePlayAutoLogin;

	private AvatarManager socialAvatarManager;
	private bool socialAvatarDone;

	private bool started;

	private static string directory { get { return Path.Combine(Paths.DocumentsPath, "TurboNet"); } }
	private static string userFile { get { return Path.Combine(directory, "user.json"); } }
	private static string facebookFriendsFile { get { return Path.Combine(directory, "facebook-friends.json"); } }
	private static string twitterFriendsFile { get { return Path.Combine(directory, "twitter-friends.json"); } }
	private static string googlePlayFriendsFile { get { return Path.Combine(directory, "googleplay-friends.json"); } }
	private static string followManagerFile { get { return Path.Combine(directory, "follow-manager.json"); } }
	private static string followingsFile { get { return Path.Combine(directory, "followings.json"); } }
	private static string localScoresFile { get { return Path.Combine(Paths.LocalScoresPath, "scores.json"); } }

	#region Start-up

	/// <summary>
	/// The session is restored at once (saved user and scores), so IsAuthenticated is right from
	/// the first call; the network side starts in Start.
	/// </summary>
	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		ApplySettings();

		gameVersion = Game.version;
		platform = Application.platform == RuntimePlatform.IPhonePlayer ? "ios" : "android";

		localScores = LoadScores();
		followManager = new FollowManager(followManagerFile);
		SetSession(User.Load(userFile));
	}

	/// <summary>
	/// Called by Startup (and by the engine before the first Update); runs once.
	/// </summary>
	public void Start()
	{
		if (started)
		{
			return;
		}
		started = true;

		ApplySettings();
		DebugSettings settings = DebugSettings.instance;
		if (settings.httpBadResponseBody)
		{
			HTTPRequestHandler.SetWWWType(typeof(BadResponseBodyWWW));
		}
		else if (settings.httpResponse500)
		{
			HTTPRequestHandler.SetWWWType(typeof(InternalServerErrorWWW));
		}

		FacebookSDK.Init();
		TwitterSDK.Init(twitterConsumerKey, twitterConsumerSecret);
		serverConfig = ServerConfigLoader.Create();

		// Each reply carries the server's clock; this first one brings it to a player who is not
		// signed in as well (a signed-in player's Synchronizer asks again every two minutes).
		Client timeClient = InstantiateClient();
		PollClient(timeClient);
		timeClient.GetServerTime(serverMillis => StopPollingClient(timeClient), (status, error) => StopPollingClient(timeClient));

		if (user == null)
		{
			return;
		}

		FacebookCredentials facebookCredentials = user.GetCredentials<FacebookCredentials>();
		if (facebookCredentials != null && FacebookSDK.isSessionValid())
		{
			facebookCredentials.accessToken = FacebookSDK.accessToken;
			SetFacebookFriendManager(FacebookFriendManager.Load(facebookFriendsFile, user) ?? new FacebookFriendManager(user), true);
		}

		if (settings.autoLogin)
		{
			// Both may log the user out at once (the provider session is gone); user is read again.
			if (user != null && user.IsLoggedIn<TwitterCredentials>())
			{
				twitterAutoLogin = new TwitterAutoLogin();
				twitterAutoLogin.Login(user, twitterFriendsFile);
			}
			if (user != null && user.IsLoggedIn<GooglePlayCredentials>())
			{
				googlePlayAutoLogin = new GooglePlayAutoLogin();
				googlePlayAutoLogin.Login(user, googlePlayFriendsFile);
			}
		}
	}

	/// <summary>
	/// Points every request at the configured server (a player option or test sets
	/// DebugSettings.turbonetUrl) and picks the game id. The base URL is kept without a trailing
	/// slash, since TNRequestHandler adds one before each servlet path.
	/// </summary>
	private void ApplySettings()
	{
		DebugSettings settings = DebugSettings.instance;
		string url = string.IsNullOrEmpty(settings.turbonetUrl) ? TNRequestHandler.turbonetUrl : settings.turbonetUrl;
		TNRequestHandler.turbonetUrl = url.TrimEnd('/');
		game = string.IsNullOrEmpty(settings.turbonetGame) ? Game.turboNetGameRelease : settings.turbonetGame;
	}

	#endregion

	#region Session

	public bool IsAuthenticated()
	{
		return user != null;
	}

	/// <summary>
	/// Signed in, and every linked sign-in service still has its session.
	/// </summary>
	public bool IsAuthenticationIntact()
	{
		if (!IsAuthenticated())
		{
			return false;
		}
		if (user.IsLoggedIn<FacebookCredentials>() && !FacebookSDK.isSessionValid())
		{
			return false;
		}
		if (user.IsLoggedIn<TwitterCredentials>() && !TwitterSDK.IsLoggedIn())
		{
			return false;
		}
		if (user.IsLoggedIn<GooglePlayCredentials>() && !GameService.Binding.isPlayerAuthenticated)
		{
			return false;
		}
		return true;
	}

	public bool IsLoggedIn<T>() where T : class, Credentials
	{
		return user != null && user.IsLoggedIn<T>();
	}

	/// <summary>
	/// Unlinks one sign-in method. An account left with none cannot sign in again, so the session
	/// ends with it.
	/// </summary>
	public void LogOut<T>() where T : class, Credentials
	{
		if (user == null || !user.LogOut<T>())
		{
			return;
		}

		if (typeof(T) == typeof(FacebookCredentials))
		{
			SetFacebookFriendManager(null);
			Paths.DeleteSafely(facebookFriendsFile);
		}
		else if (typeof(T) == typeof(TwitterCredentials))
		{
			SetTwitterFriendManager(null);
			Paths.DeleteSafely(twitterFriendsFile);
		}
		else if (typeof(T) == typeof(GooglePlayCredentials))
		{
			SetGooglePlayFriendManager(null);
		}

		if (user.HasAnyCredentials())
		{
			user.Save(userFile);
		}
		else
		{
			Debug.Log("TurboNet user " + user + " has no sign-in method left and is logged out.");
			Paths.DeleteSafely(userFile);
			SetSession(null);
		}
	}

	/// <summary>
	/// Makes user the signed-in one. The same account (a fresh login or an attach) is merged into
	/// the current user so the methods linked before stay.
	/// </summary>
	public void ConnectUser(User newUser)
	{
		if (newUser == null)
		{
			return;
		}

		if (user != null && user.userId == newUser.userId)
		{
			if (user != newUser)
			{
				user.MergeIn(newUser);
			}
		}
		else
		{
			SetSession(newUser);
		}

		user.Save(userFile);
	}

	/// <summary>
	/// Everything that belongs to one account is rebuilt for the new user (or for nobody).
	/// </summary>
	private void SetSession(User newUser)
	{
		if (jamManager != null && (newUser == null || user == null || user.userId != newUser.userId))
		{
			if (MonoSingleton<Synchronizer>.hasInstance)
			{
				MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable(jamManager.jamDivision);
			}
			jamManager = null;
		}

		user = newUser;

		// The jam card and menus read the signed-in account's jam manager as soon as they are set up.
		if (user != null && jamManager == null)
		{
			jamManager = new JamManager(game, platform, protocolVersion, user);
			jamManager.LoadJamDivision();
			MonoSingleton<Synchronizer>.instance.AddSynchronizeable(jamManager.jamDivision);
		}

		// Friend lists belong to the account; the login flows hand in the new account's ones.
		facebookFriendManager = null;
		twitterFriendManager = null;
		googlePlayFriendManager = null;
		savedFriendManagers.Clear();

		followManager.user = user;
		followManager.SetFacebookFriendManager(facebookFriendManager);
		followManager.SetTwitterFriendManager(twitterFriendManager);
		followings = new Followings(user, followManager, followingsFile);

		leaderboardManager = new LeaderboardManager(game, gameVersion, platform, protocolVersion, user, localScores);
		leaderboardManager.facebookFriendManager = facebookFriendManager;
		leaderboardManager.twitterFriendManager = twitterFriendManager;
		leaderboardManager.googlePlayFriendManager = googlePlayFriendManager;
		leaderboardManager.followManager = followManager;
		// Assigned again now that the manager knows its user, so scores not sent yet are queued.
		leaderboardManager.localScores = localScores;
	}

	/// <summary>
	/// Asks the server which account (if any) one of these sign-in ids belongs to.
	/// </summary>
	public void IsConnected(string facebookId, string appFacebookId, string facebookAccessToken, string twitterId, string email,
		string googlePlayId, string gameCenterId, string gameCircleId, string steamId,
		Action<string, string> onResult, Action<ResponseStatus, string> onFailed)
	{
		var input = new Dictionary<string, object>();
		AddIfSet(input, "facebookId", facebookId);
		AddIfSet(input, "appFacebookId", appFacebookId);
		AddIfSet(input, "accessToken", facebookAccessToken);
		AddIfSet(input, "twitterId", twitterId);
		AddIfSet(input, "email", email);
		AddIfSet(input, "googlePlayId", googlePlayId);
		AddIfSet(input, "gameCenterId", gameCenterId);
		AddIfSet(input, "gameCircleId", gameCircleId);
		AddIfSet(input, "steamId", steamId);

		SendPolled("isconnected", input, responseData =>
			onResult(responseData.GetValue<string>("userId", null), responseData.GetValue<string>("username", null)), onFailed);
	}

	public void IsUsernameAvailable(string username, bool isFinal, Action<string, bool> onResult, Action<ResponseStatus, string> onFailed)
	{
		var input = new Dictionary<string, object>();
		input["username"] = username;
		input["isFinal"] = isFinal;

		SendPolled("isusernameavailable", input, responseData =>
			onResult(responseData.GetValue<string>("suggestion", null), responseData.GetValue("available", false)), onFailed);
	}

	/// <summary>
	/// Another player's public profile, readable without signing in. A player who never uploaded
	/// one gives a profile whose userId is null.
	/// </summary>
	public void GetPublicProfile(string userId, Action<PublicProfile> onSuccess, Action<ResponseStatus, string> onFailed)
	{
		var profile = new PublicProfile();
		profile.userId = null;

		var input = new Dictionary<string, object>();
		input["userId"] = userId;
		input["keys"] = new[] { profile.identifier };

		SendPolled("getuserdata", input, responseData =>
		{
			try
			{
				var data = responseData.GetValue<Dictionary<string, object>>("data", null);
				string json = data != null ? data.GetValue<string>(profile.identifier, null) : null;
				if (json != null)
				{
					profile.FromDictionary(JSON.DeserializeString(json));
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				onFailed(ResponseStatus.INVALID_RESPONSE, e.Message);
				return;
			}
			onSuccess(profile);
		}, onFailed);
	}

	/// <summary>
	/// Sends the request on a polled client; a failure goes to onFailed with the server's message.
	/// </summary>
	private void SendPolled(string servlet, Dictionary<string, object> input, Action<IDictionary<string, object>> onSuccess, Action<ResponseStatus, string> onFailed)
	{
		Client client = InstantiateClient();
		client.SendRequest(servlet, input, (responseData, success, status) =>
		{
			StopPollingClient(client);
			if (!success)
			{
				onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
				return;
			}
			onSuccess(responseData);
		});
		PollClient(client);
	}

	private static void AddIfSet(Dictionary<string, object> input, string key, string value)
	{
		if (!string.IsNullOrEmpty(value))
		{
			input[key] = value;
		}
	}

	#endregion

	#region Failures

	public FailureAction HandleFailure()
	{
		return failureSolver.HandleFailure();
	}

	public FailureAction HandleFailure(ResponseStatus status)
	{
		return failureSolver.HandleFailure(status);
	}

	public FailureAction HandleFacebookFailure(ResponseStatus status)
	{
		return failureSolver.HandleFacebookFailure(status);
	}

	public FailureAction HandleTwitterFailure(ResponseStatus status)
	{
		return failureSolver.HandleTwitterFailure(status);
	}

	public FailureAction HandleTwitterFailure(string error, int? errorCode)
	{
		return failureSolver.HandleTwitterFailure(error, errorCode);
	}

	#endregion

	#region Clients

	public Client InstantiateClient()
	{
		return new Client(game, gameVersion, platform, protocolVersion);
	}

	/// <summary>
	/// A client signed in as forUser (default: the current user), or null when nobody is signed in.
	/// </summary>
	public AuthenticatedClient InstantiateAuthenticatedClient(User forUser = null)
	{
		forUser = forUser ?? user;
		if (forUser == null)
		{
			Debug.LogWarning("No TurboNet user to make an authenticated client for.");
			return null;
		}
		return new AuthenticatedClient(game, gameVersion, platform, protocolVersion, forUser)
		{
			facebookFriendManager = facebookFriendManager,
			twitterFriendManager = twitterFriendManager,
			googlePlayFriendManager = googlePlayFriendManager,
			followManager = followManager,
		};
	}

	/// <summary>
	/// Polls client every frame until StopPollingClient, for callers that do not poll their own.
	/// </summary>
	public void PollClient(Client client)
	{
		if (client != null && !polledClients.Contains(client))
		{
			polledClients.Add(client);
		}
	}

	public void StopPollingClient(Client client)
	{
		polledClients.Remove(client);
	}

	#endregion

	#region Friends

	public void SetFacebookFriendManager(FacebookFriendManager manager, bool addToSynchronizer = false)
	{
		savedFriendManagers.Remove(facebookFriendManager);
		facebookFriendManager = manager;
		if (manager != null && manager.invalidAccessTokenListener == null)
		{
			manager.invalidAccessTokenListener = failureSolver.OnInvalidAccessToken;
		}
		followManager.SetFacebookFriendManager(manager);
		leaderboardManager.facebookFriendManager = manager;
		KeepSaved(manager, addToSynchronizer);
	}

	public void SetTwitterFriendManager(TwitterFriendManager manager, bool addToSynchronizer = false)
	{
		savedFriendManagers.Remove(twitterFriendManager);
		twitterFriendManager = manager;
		if (manager != null && manager.invalidAccessTokenListener == null)
		{
			manager.invalidAccessTokenListener = failureSolver.OnInvalidAccessToken;
		}
		followManager.SetTwitterFriendManager(manager);
		leaderboardManager.twitterFriendManager = manager;
		KeepSaved(manager, addToSynchronizer);
	}

	public void SetGooglePlayFriendManager(DummyFriendManager manager, bool addToSynchronizer = false)
	{
		googlePlayFriendManager = manager;
		leaderboardManager.googlePlayFriendManager = manager;
	}

	private void KeepSaved(Pollable manager, bool keepSaved)
	{
		if (manager != null && keepSaved)
		{
			savedFriendManagers.Add(manager);
			SaveFriendManager(manager);
		}
	}

	private void SaveFriendManager(Pollable manager)
	{
		if (manager is FacebookFriendManager)
		{
			((FacebookFriendManager)manager).Save(facebookFriendsFile);
		}
		else if (manager is TwitterFriendManager)
		{
			((TwitterFriendManager)manager).Save(twitterFriendsFile);
		}
	}

	#endregion

	#region Scores

	public LocalScores GetLocalScores()
	{
		return localScores;
	}

	/// <summary>
	/// Keeps the result locally (only an improvement is taken) and queues its upload.
	/// </summary>
	public LeaderboardManager.ScoreTask AddScore(IList<string> boardIds, IList<string> boardNames, RankedBoards currentBoardRanked,
		string filePath, long primaryScore, long? secondaryScore = null, IList<string> playedUserIds = null,
		Dictionary<string, string> additionalProperties = null)
	{
		LeaderboardManager.ScoreTask task = leaderboardManager.AddScore(boardIds, boardNames, currentBoardRanked, filePath, primaryScore, secondaryScore, playedUserIds, additionalProperties);
		SaveScores();
		return task;
	}

	public void SaveScores()
	{
		try
		{
			using (var stream = AtomicFileWriter.Open(localScoresFile))
			{
				localScores.Save(stream);
			}
		}
		catch (Exception e)
		{
			Debug.LogError("Could not save local scores: " + e);
		}
	}

	private static LocalScores LoadScores()
	{
		string path = localScoresFile;
		if (!File.Exists(path))
		{
			return new LocalScores();
		}
		using (var stream = File.OpenRead(path))
		{
			return LocalScores.Load(stream);
		}
	}

	/// <summary>
	/// The player's best on boardId: the local one, or else the one on the server (kept locally from
	/// then on). Gives null when there is none or it cannot be fetched; client must be polled by
	/// the caller.
	/// </summary>
	public void GetScoreAsyncIfNeeded(string boardId, string trackName, AuthenticatedClient client, Action<long?> onComplete)
	{
		LocalScores.Score localScore = localScores.FindScore(boardId);
		if (localScore != null)
		{
			onComplete(localScore.score);
			return;
		}
		if (client == null || !IsAuthenticated())
		{
			onComplete(null);
			return;
		}

		Highscore.GetHighscores(client, new List<string> { boardId }, highscores =>
		{
			Highscore best = null;
			foreach (Highscore highscore in highscores)
			{
				if (highscore.boardId == boardId && highscore.score > 0)
				{
					best = highscore;
				}
			}
			if (best == null)
			{
				onComplete(null);
				return;
			}
			localScores.AddScore(new List<string> { boardId }, new List<string> { trackName }, false, best);
			SaveScores();
			onComplete(best.score);
		}, (status, message) => onComplete(null));
	}

	/// <summary>
	/// The nation and region a score was set in, for the server's national and regional boards.
	/// </summary>
	public static void SetNationProperties(Dictionary<string, string> properties, Nation nation, Region region)
	{
		if (nation != null)
		{
			properties["nation"] = nation.id;
		}
		if (region != null)
		{
			properties["region"] = region.id;
		}
	}

	/// <summary>
	/// Moves each local score to the national and regional boards of the given country: the old
	/// ones go, new ones (named "&lt;board name&gt; &lt;country&gt;") follow the score's own board,
	/// and a changed score is sent again.
	/// </summary>
	public static void UpdateLocalScoresWithNation(LocalScores scores, Nation nation, Region region)
	{
		foreach (LocalScores.Score score in scores)
		{
			IList<string> boardIds = score.boardIds;
			IList<string> boardNames = score.boardNames;
			var baseBoard = new BoardId(boardIds[0]);
			string baseName = boardNames[0];

			var wanted = new List<string>();
			var wantedNames = new List<string>();
			if (nation != null)
			{
				wanted.Add(baseBoard.GetNationalId(nation));
				wantedNames.Add(baseName + " " + nation.name);
				if (region != null)
				{
					wanted.Add(baseBoard.GetRegionalId(nation, region));
					wantedNames.Add(baseName + " " + region.name);
				}
			}

			bool changed = false;
			for (int i = boardIds.Count - 1; i > 0; i--)
			{
				var board = new BoardId(boardIds[i]);
				if (board.IsNation() || board.IsRegion())
				{
					int keep = wanted.IndexOf(boardIds[i]);
					if (keep >= 0 && boardNames[i] == wantedNames[keep])
					{
						wanted.RemoveAt(keep);
						wantedNames.RemoveAt(keep);
						continue;
					}
					boardIds.RemoveAt(i);
					boardNames.RemoveAt(i);
					changed = true;
				}
			}
			for (int i = 0; i < wanted.Count; i++)
			{
				boardIds.Add(wanted[i]);
				boardNames.Add(wantedNames[i]);
				changed = true;
			}

			if (changed)
			{
				score.uploaded = false;
			}
		}
	}

	#endregion

	/// <summary>
	/// Copies the Facebook or Twitter picture to the server unless the player chose an avatar.
	/// </summary>
	public void UploadSocialAvatar()
	{
		if (socialAvatarManager != null)
		{
			return;
		}
		socialAvatarDone = false;
		socialAvatarManager = new AvatarManager();
		socialAvatarManager.UploadSocialAvatar(() => socialAvatarDone = true);
	}

	void Update()
	{
		// Copied, since a reply may stop polling its client.
		foreach (Client client in polledClients.ToArray())
		{
			client.Poll();
		}

		TwitterSDK.Update();
		PollAutoLogins();

		if (socialAvatarManager != null)
		{
			socialAvatarManager.Poll();
			if (socialAvatarDone)
			{
				socialAvatarManager = null;
			}
		}

		if (!DebugSettings.instance.turboNetPollingEnabled)
		{
			return;
		}

		leaderboardManager.Poll();
		PollIfSet(jamManager);
		PollIfSet(powerUserNotification);

		if (useLowResources)
		{
			return;
		}

		if (IsAuthenticated())
		{
			followings.Poll();
			followManager.Poll();
		}
		PollIfSet(facebookFriendManager);
		PollIfSet(twitterFriendManager);
		PollIfSet(googlePlayFriendManager);
		jamEventManager.Poll();
		gameEventManager.Poll();
		serverConfig.Poll();
		// Premium weeks download in the background (and on request from the premium tracks menu).
		PremiumTracksManager.instance.Poll();
		if (m_humanOpponentDownloader != null)
		{
			m_humanOpponentDownloader.Poll();
		}
	}

	private static void PollIfSet(Pollable pollable)
	{
		if (pollable != null)
		{
			pollable.Poll();
		}
	}

	private void PollAutoLogins()
	{
		if (twitterAutoLogin != null)
		{
			twitterAutoLogin.Poll();
			if (twitterAutoLogin.IsDone())
			{
				twitterAutoLogin = null;
			}
		}
		if (googlePlayAutoLogin != null)
		{
			googlePlayAutoLogin.Poll();
			if (googlePlayAutoLogin.IsDone())
			{
				googlePlayAutoLogin = null;
			}
		}
	}

	private void SaveAll()
	{
		if (user != null)
		{
			user.Save(userFile);
		}
		if (localScores.isDirty)
		{
			SaveScores();
		}
		foreach (Pollable manager in savedFriendManagers)
		{
			SaveFriendManager(manager);
		}
	}

	void OnApplicationPause(bool paused)
	{
		if (paused)
		{
			SaveAll();
		}
	}

	void OnApplicationQuit()
	{
		SaveAll();
	}
}
