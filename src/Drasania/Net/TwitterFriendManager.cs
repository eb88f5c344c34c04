/*
 * Keeps a cached map from Twitter user id to screen name for the logged-in user, fills it page by
 * page from the friends-list endpoint, and saves it to or loads it from a JSON file.
 * StartUpdateFriends sends the first page request. FetchFriendPageFinished merges each page and
 * either asks for the next cursor or ends the run. Callers must call Poll repeatedly, because it
 * drives the current request handler and can start a new refresh once the list goes stale. The
 * success and failure callbacks are stored until a run ends, then both are cleared together.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasania.Net;
using UnityEngine;

namespace Drasania.Net
{
	public class TwitterFriendManager : Pollable
	{
		public delegate void FriendsUpdatedDelegate(TwitterFriendManager theFriendManager, bool friendsChanged);
		public delegate void FriendsUpdateFailedDelegate(TwitterFriendManager theFriendManager);

		/// <summary>
		/// Seconds, passed to TimeUtil.IsUpToDate in Poll together with requestLastSent.
		/// </summary>
		public static readonly int pageRequestTimeout = 20;
		/// <summary>
		/// 900 seconds; Poll starts a new update once GetListAgeSeconds exceeds this.
		/// </summary>
		public static readonly double listGoesStaleAfter = 15 * 60;

		public User user;
		public DateTime friendsLastUpdated { set; get; }
		private bool isUpdatingFriendList;
		/// <summary>
		/// Remembers which cursor the pending request used: null marks the first page, which clears
		/// the map, and Poll resends with this cursor.
		/// </summary>
		private string nextFetchFriendPageCursor;
		private TwitterRequestHandler requestHandler;
		private Dictionary<string, string> friendsIdToName; /// Map from Twitter's user id to screen_name.
		public DateTime requestLastSent { set; private get; }
		public FriendsUpdatedDelegate friendsUpdatedDelegate;
		public FriendsUpdateFailedDelegate friendsUpdateFailedDelegate;
		public delegate void InvalidAccessTokenListener(TwitterCredentials credentials);
		public InvalidAccessTokenListener invalidAccessTokenListener;

		public TwitterFriendManager(User user, InvalidAccessTokenListener invalidAccessTokenListener = null)
		{
			this.user = user;
			this.invalidAccessTokenListener = invalidAccessTokenListener;
			this.friendsIdToName = new Dictionary<string, string>();
			// MinValue makes the list count as stale, because its age is huge, until the first
			// successful update.
			this.friendsLastUpdated = DateTime.MinValue;
		}

		public string GetFriendName(string twitterId)
		{
			if (friendsIdToName != null && friendsIdToName.ContainsKey(twitterId))
			{
				return friendsIdToName[twitterId];
			}
			return null;
		}

		public bool IsFriend(string twitterId)
		{
			return friendsIdToName != null && friendsIdToName.ContainsKey(twitterId);
		}

		public IList<string> GetFriendIds()
		{
			// Returns a copy, so callers can hold it while later pages change the map.
			return new List<string>(friendsIdToName.Keys);
		}

		public bool IsUpdatingFriendList()
		{
			return isUpdatingFriendList;
		}

		public void StartUpdateFriends()
		{
			this.StartUpdateFriends(null, null);
		}

		public void StartUpdateFriends(FriendsUpdatedDelegate onSuccess, FriendsUpdateFailedDelegate onFail)
		{
			// The callbacks are attached before the guard, so a caller who joins a run in progress
			// is also notified when it ends. If the user is not logged in, they stay attached
			// until some later run finishes.
			friendsUpdatedDelegate += onSuccess;
			friendsUpdateFailedDelegate += onFail;

			if (IsUpdatingFriendList() || !user.IsLoggedIn<TwitterCredentials>())
			{
				return;
			}

			FetchNextFriendPage(null);
			// This flag and requestHandler are reset together at the end of
			// FetchFriendPageFinished, except on error code 88.
			this.isUpdatingFriendList = true;
		}

		private void FetchNextFriendPage(string pageCursor)
		{
			TwitterCredentials credentials = user.GetCredentials<TwitterCredentials>();
			nextFetchFriendPageCursor = pageCursor;

			requestLastSent = DateTime.UtcNow;
			StringBuilder requestAddress = new StringBuilder();
			requestAddress.Append("/friends/list.json?user_id=");
			requestAddress.Append(credentials.twitterId);
			if (pageCursor != null)
			{
				requestAddress.Append("&cursor=");
				requestAddress.Append(pageCursor);
			}
			requestAddress.Append("&skip_status=true");

			// Each page gets a new handler, which Poll then drives. The page result comes back
			// through FetchFriendPageFinished.
			requestHandler = new TwitterRequestHandler();
			requestHandler.SendRequest(HTTPRequestHandler.Method.GET, requestAddress.ToString(),
				null, FetchFriendPageFinished);
		}

		private void FetchFriendPageFinished(bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
		{
			if (success)
			{
				try
				{
					MutableDictionary responseDictionary = new MutableDictionary(new Dictionary<string, object>(dictionary));

					MutableDictionary.Array users = (MutableDictionary.Array)responseDictionary["users"];

					if (DebugSettings.instance.verboseTwitterLogging)
					{
						Debug.Log("Got " + users.Count + " Twitter friends cursor=" + nextFetchFriendPageCursor + " dictionary:\n" + responseDictionary.Serialize());
					}
					else
					{
						Debug.Log("Got " + users.Count + " Twitter friends cursor=" + nextFetchFriendPageCursor);
					}
					// Only the first page (null cursor) clears the map. Later pages add to it, so
					// the map holds every page of one run.
					if (nextFetchFriendPageCursor == null)
						friendsIdToName.Clear();
					for (int index = 0; index < users.Count; index++)
					{
						MutableDictionary user = (MutableDictionary)users[index];
						long? idValue = (long?)user["id"];
						if (idValue != null)
						{
							string userId = idValue.ToString();
							string screenName = (string)user["screen_name"];
							// If an id appears on more than one page, the first screen name is
							// kept.
							if (!friendsIdToName.ContainsKey(userId))
							{
								friendsIdToName[userId] = screenName;
							}
						}
					}

					string previousCursor = (string)responseDictionary["previous_cursor_str"];
					string nextCursor = (string)responseDictionary["next_cursor_str"];
					// Paging stops when the next cursor is missing, equals the previous one, or is
					// "0". For example, next "123" with previous "0" fetches again, and next "0"
					// ends the run.
					if (nextCursor != null && !nextCursor.Equals(previousCursor) && !nextCursor.Equals("0"))
					{
						// Fetch next page
						Debug.Log("Fetching next Twitter friends page...");
						FetchNextFriendPage(nextCursor);
						// Returning here leaves the callbacks and the updating flag alone until
						// the last page arrives.
						return;
					}
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
					// A malformed page, such as a missing "users" key or a wrong cast, goes to the
					// failure path below. The map may then hold only part of the pages.
					success = false; // Mark as failed since we couldn't complete.
				}
				if (success)
				{
					friendsLastUpdated = DateTime.UtcNow;
					// The chain is copied and both fields are cleared before the call, so a
					// callback that starts a new update registers fresh delegates.
					FriendsUpdatedDelegate updated = friendsUpdatedDelegate;
					this.friendsUpdatedDelegate = null;
					this.friendsUpdateFailedDelegate = null;
					if (updated != null)
					{
						updated(this, true);
					}
				}
			}

			if (!success)
			{
				FriendsUpdateFailedDelegate failed = friendsUpdateFailedDelegate;
				this.friendsUpdatedDelegate = null;
				this.friendsUpdateFailedDelegate = null;
				if (failed != null)
				{
					failed(this);
				}

				// For error code 88 the method returns before clearing isUpdatingFriendList and
				// requestHandler, so the manager still counts as updating.
				if (errorCode != null && errorCode.Value == 88)
				{
					return;
				}
			}

			isUpdatingFriendList = false;
			requestHandler = null;
		}

		public void Poll()
		{
			if (requestHandler != null)
			{
				requestHandler.Poll();
			}

			DateTime now = DateTime.UtcNow;
			// The timeout check uses the time of the latest page request, not the start of the
			// whole run.
			bool isRequestTimedOut = TimeUtil.IsUpToDate(now, requestLastSent, (float)pageRequestTimeout);
			if (IsUpdatingFriendList() && !isRequestTimedOut)
			{
				FetchNextFriendPage(nextFetchFriendPageCursor);
			}

			if (!IsUpdatingFriendList() && GetListAgeSeconds() > listGoesStaleAfter && !isRequestTimedOut)
			{
				StartUpdateFriends();
			}
		}

		public double GetListAgeSeconds()
		{
			double age = DateTime.UtcNow.Subtract(friendsLastUpdated).TotalSeconds;
			// A last-update time equal to now or in the future gives MaxValue, which also counts
			// as stale. For example, an update 20 minutes ago gives 1200, which is over 900.
			return age > 0.0 ? age : double.MaxValue;
		}

		public void Save(string filepath)
		{
			try
			{
				Dictionary<string, object> allData = new Dictionary<string, object>();
				// Only the id-to-name map is written, under "friends". friendsLastUpdated is not
				// saved, so a loaded list counts as stale.
				allData["friends"] = friendsIdToName;

				// GetDirectoryName needs a path with a directory part. Any failure here or in the
				// write is logged and not rethrown.
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filepath)); // Make sure directory exists to save file.
				JSON.SaveToFile(filepath, allData);
			}
			catch (Exception exc)
			{
				Debug.LogError("Could not save TwitterFriendManager: " + exc);
			}
		}

		public static TwitterFriendManager Load(string filepath, User user)
		{
			string jsonString = null;
			try
			{
				if (!System.IO.File.Exists(filepath))
				{
					// A missing file gives null, the same as a corrupt one. Callers must treat
					// null as having no cache.
					return null;
				}

				jsonString = System.IO.File.ReadAllText(filepath);
				Dictionary<string, object> myDictionary = JSON.DeserializeString(jsonString);

				// A missing "friends" key or a non-string value throws, and the catch below turns
				// that into null.
				Dictionary<string, object> friends = myDictionary.GetRequiredValue<Dictionary<string, object>>("friends");

				// The loaded manager has no invalid-token listener, and its friendsLastUpdated
				// stays MinValue.
				TwitterFriendManager twitterFriendManager = new TwitterFriendManager(user);
				foreach (var pair in friends)
				{
					twitterFriendManager.friendsIdToName.Add(pair.Key, (string)pair.Value);
				}
				return twitterFriendManager;
			}
			catch (Exception exc)
			{
				Debug.LogError("Could not load TwitterFriendManager:\n" + jsonString + "\nException: " + exc);
				return null;
			}
		}

		public void LogFriends()
		{
			StringBuilder log = new StringBuilder();
			log.Append("Twitter friends: " + friendsIdToName.Count + "\n");
			foreach (var pair in this.friendsIdToName)
			{
				log.Append(pair.Value);
				log.Append(" (" + pair.Key + ")\n");
			}
			Debug.Log(log);
		}
	}
}
