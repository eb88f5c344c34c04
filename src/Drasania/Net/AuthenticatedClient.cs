/*
 * A client that sends a logged-in user's id and password with each request and adds account-bound
 * calls: notification settings, following relations, per-user key/value data, username changes,
 * score and avatar uploads, and friend or following leaderboards. Each public method builds an
 * input dictionary, sends it through the requestHandler set in the constructor, and turns the
 * asynchronous reply into a success or failure callback. Failures carry the server's errorMessage
 * or a placeholder. Parsed leaderboard entries are passed through followManager and the current
 * user, so friends get real names and the player's own row gets the local name.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace Drasania.Net
{
    public class AuthenticatedClient : Client
    {
        /// <summary>
        /// Optional: GetFriendLeaderboard skips any of the four friend managers that is null and
        /// sends an empty id list for that network instead.
        /// </summary>
        public FacebookFriendManager facebookFriendManager;

        public TwitterFriendManager twitterFriendManager;
        public DummyFriendManager gameCenterFriendManager;
        public DummyFriendManager googlePlayFriendManager;

        /// <summary>
        /// Must be assigned before any leaderboard is parsed, because MakeHighscoresFromResponse
        /// calls it for every entry without a null check.
        /// </summary>
        public FollowManager followManager;

        /// <summary>
        /// Set once by the constructor. Its id and password go into the request handler; its login
        /// state, credentials and name are read again by GetFriendLeaderboard and
        /// MakeHighscoresFromResponse.
        /// </summary>
        public User user {get; private set;}

        public delegate void RequestSucceededDelegate();

        /// <summary>
        /// Filled by OM.ObjectMapper from the getnotificationsettings response.
        /// </summary>
        public class NotificationSettings
        {
            public string[] settings;
            public string[] deviceTokens;
            public Frequency frequency;

            /// <summary>
            /// SetNotificationFrequency sends the member name as text, e.g. DAILY goes out as the
            /// string "DAILY", so renaming a member changes what the server receives.
            /// </summary>
            public enum Frequency
            {
                INSTANTLY,
                DAILY,
                NEVER
            }
        }

        /// <summary>
        /// One entry of the setfollowing reply; any id the server leaves out stays null.
        /// </summary>
        public class ProcessedUser
        {
            public string userId {get; internal set;}
            public string facebookId {get; internal set;}
            public string twitterId {get; internal set;}
            public string gameCenterId {get; internal set;}
        }

        /// <summary>
        /// The protocol version comes from the caller here, and the friend managers and
        /// followManager are not set; they must be assigned afterwards before the calls that use
        /// them.
        /// </summary>
        public AuthenticatedClient(string game, string gameVersion, string platform, string protocolVersion, User user)
        {
            this.requestHandler = new TNRequestHandler(game, gameVersion, platform, protocolVersion, user.userId, user.password);
            this.user = user;
        }

        /// <summary>
        /// Both device tokens and settings are put into the input even when null. A successful
        /// reply carries nothing back to onSuccess.
        /// </summary>
        public void SetNotificationSettings(string addDeviceToken, string removeDeviceToken, string[] settings, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["addDeviceToken"] = addDeviceToken;
            input["removeDeviceToken"] = removeDeviceToken;
            input["settings"] = settings;

            requestHandler.SendRequest("setnotificationsettings", input, (responseData, success, status) => 
            {
                if (success) 
                {
                    onSuccess();
                } 
                else 
                {
                    onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                }
            });
        }

        /// <summary>
        /// Sends an empty input. A reply the mapper cannot convert is reported through onFailed
        /// with the reply's own, successful, status and the exception message.
        /// </summary>
        public void GetNotificationSettings(Action<NotificationSettings> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();

            requestHandler.SendRequest("getnotificationsettings", input, (responseData, success, status) => 
                {
                    if (success) 
                    {
                        NotificationSettings settings;
                        try 
                        {
                            // Mapping sits inside the try, so a malformed reply becomes an
                            // onFailed call instead of an exception thrown out of this callback;
                            // onSuccess is called outside it.
                            settings = OM.ObjectMapper.MapFromDictionary<NotificationSettings>(responseData);
                        }
                        catch (Exception e) 
                        {
                            onFailed(status, e.Message);
                            return;
                        }
                        onSuccess(settings);
                    }
                    else 
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                });
        }

        public void SetNotificationFrequency(NotificationSettings.Frequency frequency, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            // Enum.GetName yields the member name, e.g. Frequency.NEVER becomes "NEVER"; a value
            // that is not a defined member gives null.
            input["frequency"] = System.Enum.GetName(typeof(NotificationSettings.Frequency), frequency);

            requestHandler.SendRequest("setnotificationfrequency", input, (responseData, success, status) => 
                {
                    if (success) 
                    {
                        onSuccess();
                    } 
                    else 
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                });
        }

        /// <summary>
        /// userIds is params, so callers can list ids directly. The reply's isFollowing map is
        /// copied into a string-to-bool dictionary, keyed exactly as the server keyed it.
        /// </summary>
        public void IsFollowing(Action<Dictionary<string, bool>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["userIds"] = userIds;

            requestHandler.SendRequest("isfollowing", input, (responseData, success, status) => 
            {
                    if (!success) 
                    {
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                        return;
                    } 
                    
                    try 
                    {
                        // A missing isFollowing map is not an error: onSuccess then gets an empty
                        // dictionary. A value that is not a boxed bool makes the cast throw, and
                        // the whole call fails through onFailed with no partial result.
                        Dictionary<string, object> isFollowing = responseData.GetValue("isFollowing", (Dictionary<string, object>)null);
                        Dictionary<string, bool> result = new Dictionary<string, bool>();
                         
                        if (isFollowing != null) 
                        {
                            foreach (string key in isFollowing.Keys) 
                            {
                                result[key] = (bool)isFollowing[key];
                            }
                        }
                        // onSuccess runs inside the try, so an exception thrown by the caller's
                        // handler is also caught, and onFailed is then called after onSuccess has
                        // already run.
                        onSuccess(result);
                    } 
                    catch (Exception e) 
                    {
                        onFailed(status, e.Message);
                        return;
                    }
            });
        }

        /// <summary>
        /// Same flow as IsFollowing but for the reverse relation, reading the isFollowingMe map
        /// from the reply.
        /// </summary>
        public void IsFollowingMe(Action<Dictionary<string, bool>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["userIds"] = userIds;

            requestHandler.SendRequest("isfollowingme", input, (responseData, success, status) => 
            {
                        if (!success) 
                        {
                            onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                            return;
                        } 

                try {
                    Dictionary<string, object> isFollowingMe = responseData.GetValue("isFollowingMe", (Dictionary<string, object>)null);
                    Dictionary<string, bool> result = new Dictionary<string, bool>();

                    if (isFollowingMe != null) 
                    {
                        foreach (string key in isFollowingMe.Keys) 
                        {
                            result[key] = (bool)isFollowingMe[key];
                        }
                    }
                    // As in IsFollowing, an exception from onSuccess itself lands in the catch and
                    // triggers onFailed too.
                    onSuccess(result);
                }
                catch (Exception e) 
                {
                    onFailed(status, e.Message);
                    return;
                }
            });
        }

        /// <summary>
        /// Follows the given users and returns what the server processed. Each processedUsers
        /// element must be a dictionary, or the cast throws and onFailed is called instead of
        /// onSuccess.
        /// </summary>
        public void SetFollowing(Action<List<ProcessedUser>> onSuccess, Action<ResponseStatus, string> onFailed, params string[] userIds)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["userIds"] = userIds;

            requestHandler.SendRequest("setfollowing", input, (responseData, success, status) => 
            {
                if (!success) 
                {
                    onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    return;
                } 

                List<ProcessedUser> processedUsers = new List<ProcessedUser>();

                try 
                {
                    // An absent processedUsers list gives onSuccess an empty list, not a failure.
                    List<object> values = responseData.GetValue("processedUsers", (List<object>)null);

                    if (values != null) 
                    {
                        foreach (object value in values) 
                        {
                            var v = (Dictionary<string, object>)value;
                            ProcessedUser user = new ProcessedUser()
                            {
                                userId = v.GetValue("userId", (string)null),
                                facebookId = v.GetValue("facebookId", (string)null),
                                twitterId = v.GetValue("twitterId", (string)null),
                                gameCenterId = v.GetValue("gameCenterId", (string)null)
                            };
                            processedUsers.Add(user);
                        }
                    }
                    // Inside the try, so a throwing onSuccess also leads to onFailed.
                    onSuccess(processedUsers);
                } 
                catch (Exception e) 
                {
                    onFailed(status, e.Message);
                    return;
                }
            });
        }

        /// <summary>
        /// Takes a single id, unlike SetFollowing's params list, and the success callback gets no
        /// data.
        /// </summary>
        public void SetUnfollowed(string userId, Action onSuccess, Action<ResponseStatus, string> onFailed)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["userId"] = userId;

            requestHandler.SendRequest("setunfollowed", input, (responseData, success, status) => 
            {
                if (!success) 
                {
                    onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                } 
                else 
                {
                    onSuccess();
                }
            });
        }

        /// <summary>
        /// Loads stored data into the given synchronizables. Their identifiers become the requested
        /// keys, and each returned value is a JSON string that is parsed and handed to the matching
        /// synchronizable's FromDictionary. A null userId is passed on, and the other overload then
        /// leaves it out of the input.
        /// </summary>
        public void GetUserData(string userId, Action onSuccess, Action<ResponseStatus, string> onFail, params Synchronizable[] synchronizables)
        {
            string[] keys = new string[synchronizables.Length];
            // keys[i] lines up with synchronizables[i], and the same order is used when the reply
            // is applied.
            for (int i = 0; i < synchronizables.Length; ++i)
            {
                Synchronizable s = synchronizables[i];
                keys[i] = s.identifier;
            }

            GetUserData(userId, keys, (data) => 
            {
                try 
                {
                    for (int i = 0; i < synchronizables.Length; ++i) 
                    {
                        Synchronizable synchronizable = synchronizables[i];
                        
                        string serializedData = data.GetValue(synchronizable.identifier, (string)null);
                        
                        // A key with no stored string is skipped, and that synchronizable keeps
                        // its current state.
                        if (serializedData == null)
                            continue;

                        // A parse error or FromDictionary failure stops the loop. Synchronizables
                        // earlier in the array have already been updated and are not rolled back.
                        var deserialized = JSON.DeserializeString(serializedData);

                        synchronizable.FromDictionary(deserialized);
                    }
                } 
                catch (Exception e) 
                {
                    Debug.LogException(e);
                    onFail(ResponseStatus.SUCCESS, e.Message);
                    return;
                }

                onSuccess();
            }, onFail);
        }

        /// <summary>
        /// Raw form that hands the server's data map to onSuccess untouched. userId goes into the
        /// input only when not null; keys is sent as given.
        /// </summary>
        public void GetUserData(string userId, string[] keys, Action<Dictionary<string,object>> onSuccess, Action<ResponseStatus, string> onFail)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();

            if (userId != null)
                input["userId"] = userId;

            input["keys"] = keys;

            requestHandler.SendRequest("getuserdata", input, (responseData, success, status) => 
            {
                if (success) 
                {
                    Dictionary<string, object> data = null;
                    try 
                    {
                        // data is required, so a successful reply without it is turned into onFail
                        // with the exception message.
                        data = responseData.GetRequiredValue<Dictionary<string, object>>("data");
                    } 
                    catch (Exception e) 
                    {
                        Debug.LogException(e);
                        onFail(status, e.Message);
                        return;
                    }

                    // Called outside the try, so exceptions from onSuccess are not caught here,
                    // unlike the follow queries.
                    onSuccess(data);
                }
                else 
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                }
            });
        }

        /// <summary>
        /// Sends only the new username; nothing on this side checks it first.
        /// </summary>
        public void UpdateUser(string username, Action onSuccess, Action<ResponseStatus, string> onFail)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["username"] = username;

            requestHandler.SendRequest("updateuser", input, (responseData, success, status) => 
            {
                if (!success) 
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                } 
                else 
                {
                    onSuccess();
                }
            });
        }

        /// <summary>
        /// Gathers friend ids from each configured manager and falls back to an empty list per
        /// network. For every network the user is logged into, it adds the player's own id
        /// alongside the friends, then the seven-argument overload sends the request. For example,
        /// a user logged into Twitter only, with no managers set, sends three empty lists and a
        /// Twitter list holding just their twitterId.
        /// </summary>
        public void GetFriendLeaderboard(string boardId, FriendLeaderboardResponseDelegate onSuccess, RequestFailedDelegate onFail)
        {
            IList<string> facebookFriendIds = (facebookFriendManager != null) ? facebookFriendManager.GetFriendIds() : null;
            IList<string> twitterFriendIds = (twitterFriendManager != null) ? twitterFriendManager.GetFriendIds() : null;
            IList<string> gameCenterFriendIds = (gameCenterFriendManager != null) ? gameCenterFriendManager.GetFriendIds() : null;
            IList<string> googlePlayFriendIds = (googlePlayFriendManager != null) ? googlePlayFriendManager.GetFriendIds() : null;

            if (facebookFriendIds == null)
                facebookFriendIds = new List<string>();

            if (twitterFriendIds == null)
                twitterFriendIds = new List<string>();

            if (gameCenterFriendIds == null)
                gameCenterFriendIds = new List<string>();

            if (googlePlayFriendIds == null)
                googlePlayFriendIds = new List<string>();

            if (user.IsLoggedIn<FacebookCredentials>())
                facebookFriendIds.Add(user.GetCredentials<FacebookCredentials>().facebookId);

            if (user.IsLoggedIn<TwitterCredentials>())
                twitterFriendIds.Add(user.GetCredentials<TwitterCredentials>().twitterId);

            // Game Center and Google Play use the credentials' playerId; Facebook and Twitter use
            // their own id fields.
            if (user.IsLoggedIn<GameCenterCredentials>())
                gameCenterFriendIds.Add(user.GetCredentials<GameCenterCredentials>().playerId);

            if (user.IsLoggedIn<GooglePlayCredentials>())
                googlePlayFriendIds.Add(user.GetCredentials<GooglePlayCredentials>().playerId);

            GetFriendLeaderboard(boardId, facebookFriendIds, twitterFriendIds, gameCenterFriendIds, googlePlayFriendIds, onSuccess, onFail);
        }

        /// <summary>
        /// Submits one score to several boards at once. boardIds and boardNames go as lists, and
        /// ranked[i] holds whether boardIds[i] is ranked according to rankedBoards. Optional values
        /// are left out of the input when null. blobless tells the server whether blobData exists,
        /// and only when it does can a second upload request follow.
        /// </summary>
        public void SetHighscore(IList<string> boardIds, IList<string> boardNames, RankedBoards rankedBoards, long score, long? secondaryScore, IList<string> passedUserIds, IList<string> playedUserIds, Dictionary<string, string> properties, byte[] blobData, string uuid, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFail, RequestSucceededDelegate onInvalidated = null)
        {
            // Turning an empty list into null means the passedUserIds key is not sent at all, the
            // same as when the caller passes null.
            if (passedUserIds != null && passedUserIds.Count == 0)
                passedUserIds = null;
            
            // Sized from boardIds, so boardIds must not be null. rankedBoards is dereferenced
            // below for rankAllBoards even when there are no boards.
            bool[] ranked = new bool[boardIds.Count];
            for (int i = 0; i < ranked.Length; i++)
            {
                ranked[i] = rankedBoards.IsBoardRanked(boardIds[i]);
            }

            IDictionary<string, object> input = new Dictionary<string, object>();
            input["boardId"] = boardIds;
            input["boardName"] = boardNames;
            input["rankBoards"] = rankedBoards.rankAllBoards;
            input["rankedBoards"] = ranked;
            input["score"] = score;
            
            if (secondaryScore.HasValue)
                input["secondaryScore"] = secondaryScore;
            
            if (passedUserIds != null)
                input["passedUserIds"] = passedUserIds;
            
            if (playedUserIds != null)
                input["playedUserId"] = playedUserIds;
            
            if (properties != null)
                input["properties"] = properties;

            // uploaded is false on the first request. The same dictionary is later set to true and
            // resent to uploadUrl with the blob.
            input["uploaded"] = false;
            input["UUID"] = uuid;

            bool blobless = (blobData == null);
            input["blobless"] = blobless;

            requestHandler.SendRequest("sethighscore", input, (responseData, success, status) => 
            {
                if (!success) 
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                } 
                else 
                {
                    bool invalid = responseData.GetRequiredValue<bool>("invalid");
                    // An invalidated score still ends the call: onInvalidated is called when
                    // given, otherwise onSuccess, and no blob is uploaded either way.
                    if (invalid) 
                    {
                        Debug.LogWarning("This highscore has been invalidated, probably deleted by server admins. BoardIds=" + boardIds);
                        if (onInvalidated != null) 
                        {
                            onInvalidated();
                        } 
                        else 
                        {
                            onSuccess();
                        }
                    } 
                    else 
                    {
                        // With no blob there is nothing more to send.
                        if (blobless) 
                        {
                            onSuccess();
                        } 
                        else 
                        {
                            // If the server returns no uploadUrl, the blob is not sent and the
                            // call still reports success.
                            string uploadUrl = responseData.GetValue("uploadUrl", (string)null);
                            if (!String.IsNullOrEmpty(uploadUrl)) 
                            {
                                // input is captured by the closure, so this changes the dictionary
                                // built above. The second request repeats every score field with
                                // uploaded set to true, and passes blobData under the name "blob".
                                input["uploaded"] = true;

                                requestHandler.SendRequest(uploadUrl, input, (responseData2, success2, status2) => 
                                {
									if (!success2) 
                                    {
										onFail(status2, responseData2.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
									} 
                                    else 
                                    {
                                        onSuccess();
									}
								}, "blob", blobData);
							} 
                            else 
                            {
								onSuccess();
							}
						}
					}
				}
			});
		}

        /**
         * Upload User Avatar
         */
        public void UploadAvatar(byte[] blobData, Action onSuccess, Action<ResponseStatus, string> onFailure)
        {
            // The first request asks for an upload address with an empty input. The avatar bytes
            // travel only in the second request, to the returned uploadUrl, with uploaded set to
            // true.
            var input = new Dictionary<string, object>();
            requestHandler.SendRequest("uploaduseravatar", input, (responseData, success, status) => 
            {
                if (!success) {
                    onFailure(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                } 
                else 
                {
                    var uploadUrl = responseData.GetValue("uploadUrl", (String)null);
                    if (!String.IsNullOrEmpty(uploadUrl)) {
                        input["uploaded"] = true;

                        requestHandler.SendRequest(uploadUrl, input, (responseData2, success2, status2) => 
                        {
                            if (!success2) 
                            {
                                onFailure(status2, responseData2.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                            } 
                            else 
                            {
                                onSuccess();
                            }
                        }, "blob", blobData);
                    }
                }
            });
        }

        /// <summary>
        /// Reuses the uploaduseravatar endpoint with clearAvatar set and no blob, so no second
        /// request is made.
        /// </summary>
        public void ClearAvatar(Action onSuccess, Action<ResponseStatus, string> onFailure) 
        {
            var input = new Dictionary<string, object>();
            input["clearAvatar"] = true;
            requestHandler.SendRequest("uploaduseravatar", input, (responseData, success, status) =>
            {
                if (!success) 
                {
                    onFailure(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                } 
                else 
                {
                    onSuccess();
                }
            });
        }

        /// <summary>
        /// Fetches, in one request, the leaderboard of users the player follows. Entries pass
        /// through the overridden MakeHighscoresFromResponse, so friend names and the player's own
        /// name are applied.
        /// </summary>
        public void GetFollowingLeaderboard(string boardId, PagedLeaderboardResponseDelegate onSuccess, RequestFailedDelegate onFail)
        {
            IDictionary<string, object> input = new Dictionary<string, object>();
            input["boardId"] = boardId;

            requestHandler.SendRequest("getfollowingleaderboard", input, (responseData, success, status) => 
            {
                if (!success) 
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                }
                else 
                {
                    Leaderboard followingLeaderboard = null;

                    try 
                    {
                        followingLeaderboard = MakeHighscoresFromResponse(boardId, responseData, "highscores");
                    } 
                    catch (BadResponseException e) 
                    {
                        Debug.LogException(e);
                        onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                        return;
                    }
                    onSuccess(followingLeaderboard);
                }
            });
        }

        /// <summary>
        /// Decorates each entry parsed by the base class. followManager sets isFriend and receives
        /// score.name by reference, so it can replace the name. Then the player's own row gets
        /// user.name, or the translated default name, and is never marked as a friend.
        /// </summary>
        protected override Leaderboard MakeHighscoresFromResponse(string boardId, IDictionary<string, object> dictionary, string key, string cursor = null)
        {
            Leaderboard scores = base.MakeHighscoresFromResponse(boardId, dictionary, key, cursor);

            foreach (var score in scores) 
            {
                score.isFriend = followManager.SetRealNameIfFriend(score.facebookId, score.twitterId, score.twitterHandle, ref score.name);

                // Runs after the friend lookup, so it overrides whatever name and isFriend that
                // lookup set for the player's own entry.
                if (score.userId == user.userId) 
                {
                    score.name = (user.name != null) ? user.name : Language.GetTranslatedText("GENERAL_PLAYER_DEFAULT_NAME");
                    score.isFriend = false;
                }
            }
            return scores;
        }

        /// <summary>
        /// Passes this client to Rival.GetRivals and returns its result directly, besides invoking
        /// the callbacks it was given.
        /// </summary>
        public IList<Rival> GetRivals(string boardId, int limit, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            return Rival.GetRivals(this, boardId, limit, onSuccess, onFailed);
        }
    }
}
