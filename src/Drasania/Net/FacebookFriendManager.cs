/*
 * Keeps a map from Facebook id to name for friends whose "installed" flag is true, fetched page by
 * page from the Graph "me/friends" endpoint. StartUpdateFacebookFriends creates a dictionary to
 * build into, and each successful page adds entries and requests the next offset. An empty page
 * swaps the new map in, compares it with the old one and fires the success callbacks once. Poll
 * must be called repeatedly: it drives the request handler, resends the current page after
 * pageRequestTimeout, and restarts the whole update once the list is older than
 * listGoesStaleAfter. Save and Load persist the map as JSON under "friends".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
  public class FacebookFriendManager : Pollable
  {
    /// <summary>
    /// Sent as the limit parameter and also the step currentOffset advances by after each non-empty
    /// page, so the third page is requested with offset 100.
    /// </summary>
    private static readonly int responseLimit = 50;
    /// <summary>
    /// Sends happen while retryCount is 0 to 20, so 21 sends without a successful response are
    /// allowed; the next attempt aborts.
    /// </summary>
    private static readonly int requestMaxRetries = 20;
    public static readonly int pageRequestTimeout = 20;
    /// <summary>
    /// Seconds; with 900 a finished list is refreshed roughly every fifteen minutes of polling.
    /// </summary>
    public static readonly double listGoesStaleAfter = 900;

    public User user;
    private FBGraphRequestHandler fbRequestHandler;
    /// <summary>
    /// Set only when a paging pass completes and never reset here, so it stays true after a later
    /// aborted update.
    /// </summary>
    private bool isFriendListComplete;

    /// <summary>
    /// Published list, null until the first update or Load. During the first update it is the same
    /// instance as friendsUnderConstruction, so readers see entries as pages arrive.
    /// </summary>
    private IDictionary<string, string> friendsIdToName;
    /// <summary>
    /// Non-null exactly while an update runs; IsFriendListUpdating tests this.
    /// </summary>
    private IDictionary<string, string> friendsUnderConstruction;

    /// <summary>
    /// Offset of the page being requested; Poll resends from here after a timeout.
    /// </summary>
    private int currentOffset;
    private int retryCount;

    public delegate void FacebookFriendsUpdatedDelegate(FacebookFriendManager theFriendManager, bool friendsChanged);
    public FacebookFriendsUpdatedDelegate facebookFriendsUpdatedDelegate;
    public delegate void FacebookFriendsUpdateFailedDelegate(FacebookFriendManager theFriendManager);
    public FacebookFriendsUpdateFailedDelegate facebookFriendsUpdateFailedDelegate;
    public delegate void InvalidAccessTokenListener(FacebookCredentials credentials);
    public InvalidAccessTokenListener invalidAccessTokenListener;

    public FacebookFriendManager(User user, InvalidAccessTokenListener invalidAccessTokenListener = null)
    {
      this.user = user;
      this.invalidAccessTokenListener = invalidAccessTokenListener;
      // A year back makes the list count as stale, so Poll starts an update early.
      friendsLastUpdated = DateTime.UtcNow.AddYears(-1);
    }

    public DateTime requestLastSent { private get; set; }

    public DateTime friendsLastUpdated { get; set; }

    public int Count { get { return friendsIdToName != null ? friendsIdToName.Count : 0; } }

    public string GetFriendName(string facebookId)
    {
      if (friendsIdToName != null && friendsIdToName.ContainsKey(facebookId))
      {
        return friendsIdToName[facebookId];
      }

      return null;
    }

    public string GetFriendUserId(string facebookId)
    {
      // Searches TurboNet's followed users, not friendsIdToName; null when no followed profile has
      // this facebookId.
      List<Profile> userList = TurboNet.instance.followings.followedUsers;
      if (userList != null && userList.Count > 0)
      {
        Profile friend = userList.Find(delegate (Profile user) { return user.facebookId == facebookId; });
        if (friend != null)
        {
          return friend.userId;
        }
      }

      return null;
    }

    public bool IsFriend(string facebookId)
    {
      return friendsIdToName != null && friendsIdToName.ContainsKey(facebookId);
    }

    public IList<string> GetFriendIds()
    {
      if (friendsIdToName != null)
      {
        // A copy of the keys, so callers can iterate while pages add entries.
        return new List<string>(friendsIdToName.Keys);
      }

      return null;
    }

    public bool IsFriendListUpdating()
    {
      return friendsUnderConstruction != null;
    }

    public bool IsFriendListComplete()
    {
      return isFriendListComplete;
    }

    public double GetListAgeSeconds()
    {
      double ageSeconds = DateTime.UtcNow.Subtract(friendsLastUpdated).TotalSeconds;
      // A non-positive age, such as friendsLastUpdated in the future, is reported as
      // double.MaxValue so the list counts as stale.
      return ageSeconds > 0 ? ageSeconds : double.MaxValue;
    }

    public void StartUpdateFacebookFriends()
    {
      StartUpdateFacebookFriends(null, null);
    }

    public void StartUpdateFacebookFriends(FacebookFriendsUpdatedDelegate onSuccess,
                                           FacebookFriendsUpdateFailedDelegate onFail)
    {
      // Callbacks are added before the early returns, so a caller joining a running update is
      // notified when it ends.
      facebookFriendsUpdatedDelegate += onSuccess;
      facebookFriendsUpdateFailedDelegate += onFail;

      if (IsFriendListUpdating())
      {
        return;
      }

      if (!user.IsLoggedIn<FacebookCredentials>())
      {
        return;
      }

      fbRequestHandler = new FBGraphRequestHandler(user.GetCredentials<FacebookCredentials>().accessToken);
      friendsUnderConstruction = new Dictionary<string, string>();
      if (friendsIdToName == null)
      {
        friendsIdToName = friendsUnderConstruction;
      }

      retryCount = 0;
      currentOffset = 0;
      UpdateFacebookFriends(0);
    }

    private void UpdateFacebookFriends(int offset)
    {
      if (!user.IsLoggedIn<FacebookCredentials>())
      {
        return;
      }

      if (retryCount > requestMaxRetries)
      {
        Debug.LogWarning("Retried too many times, aborting Facebook Friends Update. It will start from scratch soon.");
        Abort();
        return;
      }

      // Token is read again on every send, so retries use refreshed credentials.
      fbRequestHandler.accessToken = user.GetCredentials<FacebookCredentials>().accessToken;
      fbRequestHandler.SendRequest("me/friends?fields=id,name,installed&limit=" + responseLimit + "&offset=" + offset,
                                   (responseData, success, validAccessToken) => HandleFacebookFriendsResponse(responseData, success, validAccessToken, offset));
      requestLastSent = DateTime.UtcNow;
      // Counts timed-out resends from Poll too; only a successful response resets it.
      retryCount += 1;
    }

    private void HandleFacebookFriendsResponse(IDictionary<string, object> responseData, bool success, bool validAccessToken, int offset)
    {
      if (!success)
      {
        // With a valid token the update keeps running: friendsUnderConstruction stays set, so Poll
        // resends the same page after the timeout.
        if (validAccessToken)
        {
          Debug.LogWarning("Could not receive Facebook friends, will retry soon: " +
                           responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
          NotifyFailure();
        }
        else // If access token is invalid, we must abort
        {
          Debug.LogWarning("Could not receive Facebook friends due to invalid access token, aborting.");
          // Abort runs before the listener so the update is already stopped when it is told about
          // the token.
          Abort();
          if (invalidAccessTokenListener != null)
            invalidAccessTokenListener(user.GetCredentials<FacebookCredentials>());
        }

        return;
      }

      retryCount = 0;
      try
      {
        IList<object> dataList = responseData.GetValue<IList<object>>("data", null);
        // Paging ends at the first page whose data is missing or empty.
        bool noMoreFriendsAvailable = dataList == null || dataList.Count == 0;
        if (!noMoreFriendsAvailable)
        {
          foreach (IDictionary<string, object> data in dataList)
          {
            // Entries without installed true are skipped but still count toward the offset.
            if (data.GetValue("installed", false))
            {
              if (!data.ContainsKey("id") || !data.ContainsKey("name"))
              {
                continue;
              }

              // A repeated id on a later page overwrites the earlier name.
              friendsUnderConstruction[data["id"] as string] = data["name"] as string;
            }
          }

          // Offsets run 0, 50, 100 and so on until an empty page arrives.
          currentOffset += responseLimit;
          UpdateFacebookFriends(currentOffset);
        }
        else // Finish list
        {
          bool changed = false;
          // The first pass, where both fields are one instance, always counts as changed;
          // otherwise a different count, a missing key or a different name does.
          if (friendsIdToName == friendsUnderConstruction)
          {
            changed = true;
          }
          else if (friendsIdToName.Count != friendsUnderConstruction.Count)
          {
            changed = true;
          }
          else
          {
            foreach (var kvp in friendsUnderConstruction)
            {
              if (!friendsIdToName.ContainsKey(kvp.Key))
              {
                changed = true;
                break;
              }

              if (kvp.Value != friendsIdToName[kvp.Key])
              {
                changed = true;
                break;
              }
            }
          }

          friendsIdToName = friendsUnderConstruction;
          friendsLastUpdated = DateTime.UtcNow;
          friendsUnderConstruction = null;
          fbRequestHandler = null;
          isFriendListComplete = true;

          Debug.Log("Updated Facebook friend list");
          GamePrefs.numFacebookFriends = friendsIdToName.Count;

          // Success drops the failure callbacks; the success chain is copied and cleared first so
          // a callback that starts a new update registers into a fresh chain.
          facebookFriendsUpdateFailedDelegate = null;
          if (facebookFriendsUpdatedDelegate != null)
          {
            var tmp = facebookFriendsUpdatedDelegate;
            facebookFriendsUpdatedDelegate = null;
            tmp(this, changed);
          }
        }
      }
      catch (Exception e)
      {
        // The previous published list is kept, though on a first pass it is the partly built one.
        Debug.LogError("Something went wrong when getting facebook friends (cannot recover):");
        Debug.LogException(e);
        Abort();
      }
    }

    public void Abort()
    {
      // Clearing these makes IsFriendListUpdating false; friendsIdToName and friendsLastUpdated
      // are left, so Poll restarts once the list is stale.
      friendsUnderConstruction = null;
      fbRequestHandler = null;
      facebookFriendsUpdatedDelegate = null;
      NotifyFailure();
    }

    private void NotifyFailure()
    {
      // Dropping the success callbacks means each registered caller gets only one of the two
      // outcomes.
      facebookFriendsUpdatedDelegate = null;
      if (facebookFriendsUpdateFailedDelegate != null)
      {
        var tmp = facebookFriendsUpdateFailedDelegate;
        facebookFriendsUpdateFailedDelegate = null;
        tmp(this);
      }
    }

    public void Poll()
    {
      // Polling the handler first can deliver a response and change state before the checks below.
      if (fbRequestHandler != null)
      {
        fbRequestHandler.Poll();
      }

      DateTime now = DateTime.UtcNow;
      // requestLastSent keeps a new update from starting right after a send that timed out or
      // failed.
      bool isRecentlyCalled = TimeUtil.IsUpToDate(now, requestLastSent, pageRequestTimeout);
      if (IsFriendListUpdating() && !isRecentlyCalled)
      {
        UpdateFacebookFriends(currentOffset);
      }
      if (!IsFriendListUpdating() && GetListAgeSeconds() > listGoesStaleAfter && !isRecentlyCalled)
      {
        StartUpdateFacebookFriends();
      }
    }

    public void Save(string filepath)
    {
      try
      {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["friends"] = friendsIdToName;

        // Creates the target folder if needed before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(filepath));
        JSON.SaveToFile(filepath, data);
      }
      catch (Exception e)
      {
        Debug.LogError("Could not save FacebookFriendManager: " + e);
      }
    }

    public static FacebookFriendManager Load(string filepath, User user)
    {
      string rawData = null;
      try
      {
        // A missing file gives null without logging an error.
        if (!File.Exists(filepath))
        {
          return null;
        }

        rawData = File.ReadAllText(filepath);
        var data = JSON.DeserializeString(rawData);
        var friends = data.GetRequiredValue<Dictionary<string, object>>("friends");

        // The loaded manager keeps the year-old friendsLastUpdated, so it refreshes on the first
        // Poll, and isFriendListComplete is false.
        var manager = new FacebookFriendManager(user);
        manager.friendsIdToName = new Dictionary<string, string>();
        foreach (var kvp in friends)
        {
          // A non-string value makes the cast throw, ending in the catch with null.
          manager.friendsIdToName.Add(kvp.Key, (string)kvp.Value);
        }

        return manager;
      }
      catch (Exception e)
      {
        // The raw file text is logged to help see what failed to parse.
        Debug.LogError("Could not load FacebookFriendManager:\n" + rawData + "\nException: " + e);
        return null;
      }
    }

    public void LogFriends()
    {
      var list = GetFriendIds();
      if (list == null)
      {
        Debug.Log("Facebook friend manager has no friend list.");
        return;
      }

      StringBuilder builder = new StringBuilder();
      builder.Append("Facebook friends: " + list.Count + "\n");
      for (var i = 0; i < list.Count; ++i)
      {
        // Each line shows the name, or nothing if missing, then the id in parentheses.
        builder.Append(GetFriendName(list[i]));
        builder.Append(" (" + list[i] + ")\n");
      }

      Debug.Log(builder);
    }
  }
}
