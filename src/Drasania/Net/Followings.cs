/*
 * Keeps the signed-in user's list of followed profiles in sync with the server. Refresh pages
 * through "getfollowing" into a staging list, swaps it in once no further page is offered, then
 * reads the user's own profile to update follower and following counts. Poll must be called
 * repeatedly because it pumps the client and resends a request that failed with a network error.
 * Follow and Unfollow change the local list only after the server reports success.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Drasania.Net;

namespace Drasania.Net
{
    public class Followings
    {
        /// <summary>
        /// Delay that Poll waits before resending a request that failed with a network error.
        /// </summary>
        private const float retrySeconds = 3;
        private const int pageSize = 50;
        /// <summary>
        /// One counter covers every page and the final profile request of a refresh. For example,
        /// the first WWW_ERROR at retries 0 schedules a retry and Poll raises the count to 1; a
        /// second error raises it to 2; a third error aborts.
        /// </summary>
        private const int maxRetries = 2;

        AuthenticatedClient client;
        public List<Profile> followedUsers = new List<Profile>();
        /// <summary>
        /// Staging list filled page by page, so readers keep seeing the old followedUsers until
        /// every page has arrived.
        /// </summary>
        List<Profile> newFollowedUsers;
        public User user;
        bool retryRequest;
        bool fetchedAllPages;
        DateTime lastRetry = DateTime.MinValue;
        int retries;
        /// <summary>
        /// Cursor of the page last requested, kept so that a retry resends the same page.
        /// </summary>
        string nextPageCursor;
        FollowManager followManager;

        public bool isLoaded             { get; private set; }
        public bool isRefreshing         { get; private set; }
        public bool didFail              { get; private set; }
        /// <summary>
        /// Returns a new sorted copy on each read, so callers can change it without touching
        /// followedUsers.
        /// </summary>
        public List<Profile> followedUsersOrderedByUsername
        {
            get
            {                
                var users = new List<Profile>(followedUsers);
                users.Sort(delegate(Profile a, Profile b){ return a.name.CompareTo(b.name); });
                return users;
            }
        }



        public Followings(
            User user,
            FollowManager followManager,
            string filepath)
        {
            this.user = user;
            this.followManager = followManager;
            this.isRefreshing = false;
            this.isLoaded = false;
        }

        /// <summary>
        /// Linear search that returns the first profile whose userId matches, or null when none
        /// does.
        /// </summary>
        public Profile GetUser(string userId)
        {
            for (int index = 0; index < this.followedUsers.Count; index ++)
            {
                if (this.followedUsers[index].userId == userId)
                {
                    return this.followedUsers[index];
                }
            }
            return null;
        }


        /// <summary>
        /// Does not check for duplicates, so the same user can appear more than once.
        /// </summary>
        public void AddUser(Profile user)
        {
            this.followedUsers.Add(user);
        }


        /// <summary>
        /// Removes only the first match and does nothing when the id is absent.
        /// </summary>
        public void RemoveUser(string userId)
        {
            for (int index = 0; index < this.followedUsers.Count; index ++)
            {
                if (this.followedUsers[index].userId == userId)
                {
                    this.followedUsers.RemoveAt(index);
                    return;
                }
            }
        }



        public void Refresh()
        {
            // A refresh already in progress is left to finish rather than restarted.
            if (this.isRefreshing)
            {
                return;
            }

            this.newFollowedUsers = new List<Profile>();
            this.client = TurboNet.instance.InstantiateAuthenticatedClient(user);

            // A null cursor asks for the first page.
            RequestNextPage(null);

            this.isRefreshing = true;
            this.fetchedAllPages = false;
            this.didFail = false;
            this.retries = 0;
        }


        public void Poll()
        {
            if (client != null)
            {
                // Resends only when a retry is pending and TimeUtil.IsUpToDate no longer treats
                // lastRetry as within retrySeconds.
                if (this.retryRequest && TimeUtil.IsUpToDate(DateTime.UtcNow, this.lastRetry, retrySeconds) == false)
                {
                    this.retryRequest = false;
                    retries++;
                    // The pagination flag tells whether the failure happened while paging or
                    // during the final profile request.
                    if (fetchedAllPages == false)
                    {
                        RequestNextPage(this.nextPageCursor);
                    }
                    else
                    {
                        RequestFollowers();
                    }
                }
                // Pumps the client so that pending responses reach their callbacks.
                client.Poll();
            }

        }


        public void Follow(
            AuthenticatedClient client, 
            Client.UserData userData,
            Action< List<AuthenticatedClient.ProcessedUser> > onSuccess = null,
            Action<string> onError = null)
        {
            var profile = new Profile(userData);
            Follow(client, profile, onSuccess, onError);
        }


        public void Follow(
            AuthenticatedClient client, 
            Profile profile,
            Action< List<AuthenticatedClient.ProcessedUser> > onSuccess = null,
            Action<string> onError = null)
        {
            // The profile is added only in the success callback. On failure, onError receives the
            // message and the status is dropped.
            client.SetFollowing(
                (processedUsers) =>
                {
                    this.AddUser(profile);
                    if (onSuccess != null)
                    {
                        onSuccess(processedUsers);
                    }
                },
                (status, msg) =>
                {
                    if (onError != null)
                    {
                        onError(msg);
                    }
                },
                new string[] { profile.userId });
        }


        public void Unfollow(
            AuthenticatedClient client, 
            string userId,
            Action onSuccess = null,
            Action<string> onError = null)
        {
            // The local entry is removed only after the server confirms the unfollow.
            client.SetUnfollowed(
                userId, 
                delegate
                {
                    this.RemoveUser(userId);
                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                },
                (status, msg) => 
                {
                    if (onError != null)
                    {
                        onError(msg);
                    }
                });
        }

        private void RequestNextPage(string cursor)
        {
            this.nextPageCursor = cursor;
            var dictionary = new Dictionary<string,object>();
            dictionary["pageSize"] = pageSize;
            dictionary["cursor"] = cursor;
            client.SendRequest(
                "getfollowing",
                dictionary,
                (responseData, success, status) => 
                {
                    if (success)
                    {
                        try
                        {
                            // A missing followedUsers list or required field throws and ends up in
                            // the catch below.
                            var users = responseData.GetRequiredValue<List<object>>("followedUsers");
                            string nextCursor = responseData.GetValue<string>("nextPageCursor", null);

                            for (int index = 0; index < users.Count; index ++)
                            {
                                var user = users[index] as Dictionary<string, object>;
                                var p = new Profile();
                                p.userId = user.GetRequiredValue<string>("userId");
                                p.realName = user.GetValue<string>("name", null);
                                p.name = user.GetValue<string>("username", "Unknown");
                                p.facebookId = user.GetValue<string>("facebookId", null);
                                p.twitterId = user.GetValue<string>("twitterId", null);
                                p.twitterHandle = user.GetValue<string>("twitterHandle", null);
                                p.level = user.GetRequiredValue<long>("level");
                                p.paragon = user.GetRequiredValue<long>("paragon");

                                // Entries whose username resolves to null are dropped from the
                                // list.
                                if (p.name == null)
                                {
                                    continue;
                                }

                                // May replace realName with a friend's name known to the follow
                                // manager, matched by social ids.
                                followManager.SetRealNameIfFriend(p.facebookId, p.twitterId, p.twitterHandle, ref p.realName);
                                
                                this.newFollowedUsers.Add(p);
                            }

                            // Paging stops when the server sends no cursor or repeats the cursor
                            // just requested, so a repeated cursor cannot loop forever.
                            if (nextCursor != null && nextCursor != cursor)
                            {
                                RequestNextPage(nextCursor);
                            }
                            else
                            {
                                this.fetchedAllPages = true;
                                // The completed staging list replaces the visible list in one
                                // step.
                                this.followedUsers = this.newFollowedUsers;
                                this.newFollowedUsers = null;
                                RequestFollowers();
            
                            }
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogException(e);
                            UnityEngine.Debug.LogError("Failed to read response from \"getfollowing\":\n"+JSON.Serialize(responseData));
                            // Any parse error abandons the whole refresh. Pages already staged are
                            // discarded and followedUsers keeps its previous contents.
                            AbortRefresh();
                        }


                    }
                    else if (status == ResponseStatus.WWW_ERROR && retries < maxRetries)
                    {
                        // Poll will resend this page once the delay has passed.
                        lastRetry = DateTime.UtcNow;
                        this.retryRequest = true;
                    }
                    else
                    {
                        AbortRefresh();
                    }
                }
            );
        }

        private void RequestFollowers()
        {
            // Reads the locally stored own profile so its counts can be compared with the
            // server's.
            var profile = PublicProfile.GetMe();
            client.GetUserWithId(
                profile.userId,
                (userData) =>
                {
                    // The profile is saved only when a count differs. Server values are cast to
                    // int before they are stored.
                    if (profile.following != userData.following || profile.followers != userData.followers)
                    {
                        profile.following = (int)userData.following;
                        profile.followers = (int)userData.followers;
                        profile.Save(false);
                    }

                    // The refresh counts as finished only after this step, not when the last page
                    // arrives.
                    this.isLoaded = true;
                    this.isRefreshing = false;
                },
                (ResponseStatus responseStatus, string errorMessage) =>
                {
                    if (responseStatus == ResponseStatus.WWW_ERROR && retries < maxRetries)
                    {
                        lastRetry = DateTime.UtcNow;
                        this.retryRequest = true;
                    }
                    else
                    {
                        AbortRefresh();
                    }
                });
        }

        /// <summary>
        /// Clearing the client stops Poll from pumping it or retrying. isLoaded and the last good
        /// followedUsers are left as they were.
        /// </summary>
        private void AbortRefresh()
        {
            this.client = null;
            this.isRefreshing = false;
            this.newFollowedUsers = null;
            this.didFail = true;
        }

    }
}
