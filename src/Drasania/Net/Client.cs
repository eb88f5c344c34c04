/*
 * Wraps a request handler and turns game-server calls (user lookups, friend and paged
 * leaderboards, score blobs, rank queries, server time and store receipt checks) into typed
 * callbacks. Each public method builds a parameter dictionary, passes it with a lambda to the
 * handler under a servlet name, and the lambda checks the outcome, parses the response dictionary
 * and calls the caller's success or failure delegate. JSON calls get a response dictionary, a
 * success flag and a status, while blob and level downloads get the raw transfer object and pass
 * its bytes through. All requests share the one handler held in requestHandler, and Poll simply
 * forwards to that handler's own Poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ServerHelper;
using SimpleJSON;
using UnityEngine;
using Drasania.Net.OM;

namespace Drasania.Net
{
    /// <summary>
    /// The public constructor sets up the request handler. The protected one does not, so a
    /// subclass using it must assign requestHandler before any request method runs, or the first
    /// call will dereference null.
    /// </summary>
    public class Client : Pollable
    {
        /// <summary>
        /// Sent as "pageSize" with every GetLeaderboard call. Being static readonly, it is shared
        /// by all clients and subclasses.
        /// </summary>
        protected static readonly int leaderboardPageSize = 20;

        /// <summary>
        /// Holder that only GetUser fills, from the "getuser" response. The internal setters keep
        /// code outside this assembly from changing a user's values.
        /// </summary>
        public class UserData
        {
            public UserData() { }

            /// <summary>
            /// Never null in an instance handed to onSuccess, since a response without "userId" is
            /// reported as a failure instead.
            /// </summary>
            public string userId { get; internal set; }
            public string facebookId { get; internal set; }
            public string twitterId { get; internal set; }
            public string firstName { get; internal set; }
            public string lastName { get; internal set; }
            public string name { get; internal set; }
            /// <summary>
            /// Read with GetRequiredValue, unlike the other text fields. Any exception from that
            /// read lands in GetUser's catch and is reported through onFailed.
            /// </summary>
            public string username { get; internal set; }
            public string twitterHandle { get; internal set; }
            public string gender { get; internal set; }
            public long jamAttempts { get; internal set; }
            public long jamStarStreak { get; internal set; }
            public long jamLongestStarStreak { get; internal set; }
            public double jamWorldPlayerRanking { get; internal set; }
            /// <summary>
            /// Defaults to 1 when the response omits it. Every other numeric field defaults to 0.
            /// </summary>
            public long level { get; internal set; }
            public long paragon { get; internal set; }
            public double experienceProgress { get; internal set; }
            public long experience { get; internal set; }
            public long following { get; internal set; }
            public long followers { get; internal set; }
            public bool hasCountedFollowers { get; internal set; }
            public bool hasCountedFollowing { get; internal set; }
        }

        /// <summary>
        /// Every request from this class goes through this handler. It is protected so subclasses
        /// can supply or replace it.
        /// </summary>
        protected TNRequestHandler requestHandler;

        protected Client()
        {
        }

        public Client(string game, string version, string platform, string protocolVersion)
        {
            // The four identifiers are passed through unchanged. The two trailing arguments are
            // left null.
            this.requestHandler = new TNRequestHandler(game, version, platform, protocolVersion, null, null);
        }

        /// <summary>
        /// Reads the static handler URL, so every Client gives the same answer. StartsWith is
        /// case-sensitive, so a URL written with "HTTPS:" reports false.
        /// </summary>
        public bool isHttps {
            get {
                return TNRequestHandler.turbonetUrl.StartsWith("https:");
            }
        }

        /// <summary>
        /// Holds no state of its own; it reads and writes the handler's flag, so setting it affects
        /// every later request through that handler.
        /// </summary>
        public bool isTurbonetRequest {
            get {
                return this.requestHandler.isTurbonetRequest;
            }

            set {
                this.requestHandler.isTurbonetRequest = value;
            }
        }

        /// <summary>
        /// Sends a request.
        /// </summary>
        /// <param name='servletPath'>
        /// Servlet path.
        /// </param>
        /// <param name='parameters'>
        /// Parameters.
        /// </param>
        public virtual void SendRequest(string servletPath, IDictionary<string, object> parameters,
            TNRequestHandler.TNResponseDelegate onFinished)
        {
            // Passes null blob name and data, so the request carries no attachment. This is the
            // overload ValidateStoreReceipt uses, so subclass overrides of it intercept that call.
            this.requestHandler.SendRequest(servletPath, parameters, onFinished, null, null);
        }

        /// <summary>
        /// Same servlet request, with a named byte array attached for upload.
        /// </summary>
        public void SendRequest(string servletPath, IDictionary<string, object> parameters,
            TNRequestHandler.TNResponseDelegate onFinish, string blobName, byte[] blobData)
        {
            this.requestHandler.SendRequest(servletPath, parameters, onFinish, blobName, blobData);
        }

        /// <summary>
        /// Targets a full URL with an explicit HTTP method instead of a servlet path on the game
        /// server.
        /// </summary>
        public void SendRequest(string url, HTTPRequestHandler.Method method, IDictionary<string, object> parameters,
            TNRequestHandler.TNResponseDelegate onFinished)
        {
            this.requestHandler.SendRequest(url, method, parameters, onFinished);
        }

        /// <summary>
        /// Callback when a highscore response arrives.
        /// </summary>
        /// <param name='highscores'>
        /// Leaderboard that holds the highscores.
        /// </param>
        public delegate void FriendLeaderboardResponseDelegate(Leaderboard highscores);

        /// <summary>
        /// Same shape as the friend delegate. The Leaderboard it receives carries the next-page
        /// cursor.
        /// </summary>
        public delegate void PagedLeaderboardResponseDelegate(Leaderboard highscores);

        public delegate void BlobResponseDelegate(byte[] blob);

        public delegate void BlobFailedResponseDelegate(string errorMessage);

        /// <summary>
        /// Used by the leaderboard calls. Parse failures arrive here as INVALID_RESPONSE, not the
        /// server's status.
        /// </summary>
        public delegate void RequestFailedDelegate(ResponseStatus status, string errorMessage);

        /// <summary>
        /// Fails unless the transport succeeded and the status is OK. When onSuccess is null, a
        /// good response is ignored and nothing is parsed.
        /// </summary>
        public void GetBetaPermission(string task, Action<long> onSuccess = null, Action onFailed = null)
        {
            var input = new Dictionary<string, object>();
            input["task"] = task;
            requestHandler.SendRequest("getbetapermission", input, (responseData, success, status) =>
            {
                if (!success || status != ResponseStatus.OK)
                {
                    if (onFailed != null)
                        onFailed();
                    return;
                }
                if (onSuccess != null)
                {
                    // Starts at 0 so that a missing or unreadable "timeleft" is logged and still
                    // delivered as 0. A caller cannot tell that case from a real zero.
                    long timeLeft = 0;
                    try
                    {
                        timeLeft = responseData.GetRequiredValue<long>("timeleft");
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    onSuccess(timeLeft);
                }
            });
        }

        /// <summary>
        /// By-id and by-username lookups differ only in the single key they put into the input for
        /// GetUser.
        /// </summary>
        public void GetUserWithId(string userId, Action<UserData> onSuccess, Action<ResponseStatus, string> onFailed = null)
        {
            var input = new Dictionary<string, object>();
            input["userId"] = userId;
            GetUser(input, onSuccess, onFailed);
        }

        public void GetUserWithUsername(string username, Action<UserData> onSuccess, Action<ResponseStatus, string> onFailed = null)
        {
            var input = new Dictionary<string, object>();
            input["username"] = username;
            GetUser(input, onSuccess, onFailed);
        }

        void GetUser(IDictionary<string, object> input, Action<UserData> onSuccess, Action<ResponseStatus, string> onFailed = null)
        {
            requestHandler.SendRequest("getuser", input, (responseData, success, status) =>
            {
                // Both a successful transport and an OK status are required here. The leaderboard
                // calls check only the success flag.
                if (!success || status != ResponseStatus.OK)
                {
                    if (onFailed != null)
                        onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    return;
                }
                try
                {
                    var userId = responseData.GetValue<string>("userId", null);
                    // A good response without a user id counts as "no user found". It is reported
                    // with translated text and the status the server returned, which is OK at this
                    // point.
                    if (userId != null)
                    {
                        var userInfo = new UserData()
                        {
                            userId = userId,
                            facebookId = responseData.GetValue<string>("facebookId", null),
                            twitterId = responseData.GetValue<string>("twitterId", null),
                            firstName = responseData.GetValue<string>("firstName", null),
                            lastName = responseData.GetValue<string>("lastName", null),
                            name = responseData.GetValue<string>("name", null),
                            username = responseData.GetRequiredValue<string>("username"),
                            twitterHandle = responseData.GetValue<string>("twitterHandle", null),
                            gender = responseData.GetValue<string>("gender", null),
                            jamAttempts = responseData.GetValue<long>("jamAttempts", 0),
                            jamStarStreak = responseData.GetValue<long>("jamStarStreak", 0),
                            jamLongestStarStreak = responseData.GetValue<long>("jamLongestStarStreak", 0),
                            jamWorldPlayerRanking = responseData.GetValue<double>("jamWorldPlayerRanking", 0),
                            level = responseData.GetValue<long>("level", 1),
                            paragon = responseData.GetValue<long>("paragon", 0),
                            experienceProgress = responseData.GetValue<double>("experienceProgress", 0),
                            experience = responseData.GetValue<long>("experience", 0),
                            following = responseData.GetValue<long>("following", 0),
                            followers = responseData.GetValue<long>("followers", 0),
                            hasCountedFollowing = responseData.GetValue<bool>("hasCountedFollowing", false),
                            hasCountedFollowers = responseData.GetValue<bool>("hasCountedFollowers", false),
                        };
                        // Runs inside the try, so an exception thrown by the caller's own
                        // onSuccess is also caught, logged and passed to onFailed.
                        onSuccess(userInfo);
                    }
                    else if (onFailed != null)
                    {
                        onFailed(status, Language.GetTranslatedText("CLIENT_GETUSER_NO_USER_FOUND"));
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    if (onFailed != null)
                        onFailed(status, e.Message);
                }
            });
        }

        /// <summary>
        /// onSuccess and onFail are invoked without null checks, so callers must supply both.
        /// </summary>
        public void GetFriendLeaderboard(string boardId,
                                         IList<string> facebookIds, IList<string> twitterIds,
                                         IList<string> gameCenterIds, IList<string> googlePlayIds,
                                         FriendLeaderboardResponseDelegate onSuccess, RequestFailedDelegate onFail)
        {
            // Empty id lists are turned into null so they count the same as missing ones. For
            // example, facebookIds = [] with all other lists null gives an empty board.
            if (facebookIds != null && facebookIds.Count == 0)
                facebookIds = null;
            if (twitterIds != null && twitterIds.Count == 0)
                twitterIds = null;
            if (gameCenterIds != null && gameCenterIds.Count == 0)
                gameCenterIds = null;
            if (googlePlayIds != null && googlePlayIds.Count == 0)
                googlePlayIds = null;
            // When no ids remain, no request is sent. onSuccess gets an empty board at once,
            // inside this call rather than later.
            if (facebookIds == null && twitterIds == null && gameCenterIds == null && googlePlayIds == null)
            {
                onSuccess(new Leaderboard(boardId));
                return;
            }

            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["boardId"] = boardId;
            // Lists that are null are still added as keys with null values rather than left out.
            parameters["facebookIds"] = facebookIds;
            parameters["twitterIds"] = twitterIds;
            parameters["gameCenterIds"] = gameCenterIds;
            parameters["googlePlayIds"] = googlePlayIds;
            requestHandler.SendRequest(
                "getfriendleaderboard", parameters,
                (responseData, success, status) =>
            {
                // Only the success flag is checked. A non-OK status with success still goes on to
                // parsing.
                if (!success)
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    return;
                }
                Leaderboard board = null;
                try
                {
                    board = this.MakeHighscoresFromResponse(boardId, responseData, "highscores");
                }
                catch (BadResponseException e)
                {
                    Debug.LogException(e);
                    // Parse failures report INVALID_RESPONSE in place of the server status, so the
                    // caller can tell a malformed reply from a refused one.
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }

                onSuccess(board);
            });
        }

        /// <summary>
        /// Pages through a board. Pass null for the first page, then the cursor from the previous
        /// Leaderboard to get the next.
        /// </summary>
        public void GetLeaderboard(string boardId, PagedLeaderboardResponseDelegate onSuccess, RequestFailedDelegate onFail,
            string cursor=null)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["boardId"] = boardId;
            parameters["pageSize"] = leaderboardPageSize;
            // With no cursor the key is left out entirely rather than sent as null.
            if(cursor != null) {
               parameters["cursor"] = cursor;
            }
            requestHandler.SendRequest("getleaderboardpage", parameters,
            (responseData, success, status) =>
            {
                if (!success)
                {
                    onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    return;
                }
                Leaderboard board = null;
                string nextCursor = null;
                try
                {
                    // Read before parsing the scores and stored as board.cursor, so the caller can
                    // pass it back as cursor. It is null when the response has none.
                    nextCursor = responseData.GetValue<string>("nextPageCursor", null);
                    board = this.MakeHighscoresFromResponse(boardId, responseData, "highscores", nextCursor);
                }
                catch (BadResponseException e)
                {
                    Debug.LogException(e);
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }
                onSuccess(board);
                });
        }

        /// <summary>
        /// Uses the raw transfer call, so the bytes are handed over unchecked. Only the transfer's
        /// error text is reported on failure.
        /// </summary>
        public void GetHighscoreBlob(string boardId, string userId, BlobResponseDelegate onSuccess, BlobFailedResponseDelegate onFail)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["boardId"] = boardId;
            parameters["userId"] = userId;
            requestHandler.SendJSONWWWRequest("gethighscoreblob", parameters, (www, success) =>
            {
                if (!success)
                {
                    onFail(www.error);
                }
                else
                {
                    onSuccess(www.bytes);
                }
            });
        }

        /// <summary>
        /// normalizedRank is sent as given and not checked against any range here.
        /// </summary>
        public void GetHighscoreAtRank(string boardId, float normalizedRank, bool lightweight,
            Action<HighscoreAtRank> onSuccess, Action<ResponseStatus, string> onFailure)
        {
            var parameters = new Dictionary<string, object>();
            parameters["boardId"] = boardId;
            parameters["normalizedRank"] = normalizedRank;
            parameters["lightweight"] = lightweight;
            requestHandler.SendRequest("gethighscoreatrank", parameters, (responseData, success, status) =>
            {
                if (!success)
                {
                    onFailure(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    return;
                }
                // Logs the whole serialized response at verbose level before any checks, for
                // inspection under the "human-opponent" tag.
                DebugLog.Log("human-opponent", DebugLog.Level.Verbose,
                    $"GetHighscoreAtRank board={boardId} response:\n{JSON.Serialize(responseData)}");
                // A reply with no "user" entry is passed on as onSuccess(null), not as a failure,
                // so callers must handle a null result.
                if (!responseData.ContainsKey("user"))
                {
                    onSuccess(null);
                    return;
                }
                HighscoreAtRank response;
                try
                {
                    // Maps the whole response dictionary onto HighscoreAtRank. A mapping error is
                    // reported with the original status, which is not INVALID_RESPONSE.
                    response = ObjectMapper.MapFromDictionary<HighscoreAtRank>(responseData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    onFailure(status, e.Message);
                    return;
                }
                onSuccess(response);
            });
        }

        /// <summary>
        /// Same transfer path as GetHighscoreBlob, but it logs a warning before reporting a failed
        /// download.
        /// </summary>
        public void GetBlob(string blobKey, BlobResponseDelegate onSuccess, BlobFailedResponseDelegate onFail)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["blobKey"] = blobKey;
            requestHandler.SendJSONWWWRequest("getblob", parameters, (www, success) =>
            {
                if (success)
                {
                    onSuccess(www.bytes);
                }
                else
                {
                    Debug.LogWarning("Blob download failed: " + www.error);
                    onFail(www.error);
                }
            });
        }

        /// <summary>
        /// Adds content checks on top of GetBlob, so a successful transfer can still end in onFail.
        /// </summary>
        public void GetReplayBlob(string blobKey, BlobResponseDelegate onSuccess, BlobFailedResponseDelegate onFail)
        {
            GetBlob(blobKey, blob => {
                // An empty body is rejected before the first-byte check, which reads index 0.
                if (blob.Length == 0) {
                    var message = "Invalid downloaded replay length 0";
                    Debug.LogWarning(message);
                    onFail(message);
                    return;
                }
                // Decodes only the first byte. A replay whose first byte is 0x7B ('{') is treated
                // as JSON; any other first byte passes through.
                string startChar = System.Text.Encoding.UTF8.GetString(blob, 0, 1);
                if (startChar == "{") {
                    // was JSON.. communication error probably
                    var text = System.Text.Encoding.UTF8.GetString(blob);
                    var message = "Invalid downloaded replay is JSON";
                    Debug.LogWarning(message + ":\n" + text);
                    onFail(message);
                    return;
                }
                onSuccess(blob);
            }, (string error) => {
                // Transfer errors from GetBlob are passed on unchanged.
                onFail(error);
            });
        }

        /// <summary>
        /// Downloads a level's raw bytes by id, the same way as the blob calls but with plain
        /// Action callbacks.
        /// </summary>
        public void DownloadLevel(string levelId, Action<byte[]> onSuccess, Action<string> onFail)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["levelId"] = levelId;
            requestHandler.SendJSONWWWRequest("downloadlevel", parameters,
                (www, success) =>
                {
                    if (success)
                    {
                        onSuccess(www.bytes);
                    }
                    else
                    {
                        onFail(www.error);
                    }
                });
        }

        /// <summary>
        /// Builds a Leaderboard from the list stored under key. Any parse problem leaves as
        /// BadResponseException, which both leaderboard callers catch.
        /// </summary>
        protected virtual Leaderboard MakeHighscoresFromResponse(string boardId, IDictionary<string, object> dictionary, string key,
            string cursor=null)
        {
            Leaderboard board = new Leaderboard(boardId);
            board.cursor = cursor;
            try
            {
                // A value that is not an IList<object> becomes null through "as", and the Count
                // access then throws into the catch below.
                IList<object> scores = dictionary[key] as IList<object>;
                for (int i = 0; i < scores.Count; i++)
                {
                    IDictionary<string, object> score = scores[i] as IDictionary<string, object>;
                    var userId = score.GetRequiredValue<string>("userId");
                    // userId and score come from GetRequiredValue. The other fields default to
                    // null, the fifth constructor argument is always null, and secondaryScore
                    // defaults to a null long?.
                    board.AddScore(new Highscore(userId,
                        score.GetValue<string>("facebookId", null), score.GetValue<string>("twitterId", null),
                        score.GetValue<string>("twitterHandle", null), null,
                        score.GetValue<string>("username", null),
                        score.GetRequiredValue<long>("score"), score.GetValue<long>("secondaryScore", default(long?))));
                }
            }
            catch (Exception e)
            {
                // Every inner exception is wrapped, with the key appended to its message. For
                // example, with key "highscores" the message ends in ": key = highscores".
                throw new BadResponseException(e.Message + ": key = " + key, key);
            }
            // Stamped in UTC, and only after every score parsed. A failed parse returns no board
            // at all.
            board.lastFetched = DateTime.UtcNow;
            return board;
        }

        public void GetBestScoreGlobal(string boardId, Action<BestScoreGlobal> onSuccess, Action<ResponseStatus,string> onFailed)
        {
            // Hands this client to BestScoreGlobal, which makes the request itself.
            BestScoreGlobal.GetBestScoreGlobal(this, boardId, onSuccess, onFailed);
        }

        /// <summary>
        /// boardIds and scores are sent as two separate arrays. Both callbacks are null-checked, so
        /// either may be omitted.
        /// </summary>
        public void GetRankFromScore(string[] boardIds, long[] scores, int preciseRankLimit, bool lightweight,
            Action<BoardRankList> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            var parameters = new Dictionary<string, object>();
            parameters["boardIds"] = boardIds;
            parameters["scores"] = scores;
            parameters["preciseRankLimit"] = preciseRankLimit;
            parameters["lightweight"] = lightweight;
            requestHandler.SendRequest("getrankfromscore", parameters, (responseData, success, status) =>
            {
                if (success)
                {
                    BoardRankList list = null;
                    try
                    {
                        list = BoardRankList.FromDictionary(responseData);
                    }
                    catch (Exception e)
                    {
                        // Reports e.ToString(), stack trace included, where the other methods pass
                        // only e.Message.
                        onFailed?.Invoke(status, e.ToString());
                        return;
                    }
                    onSuccess?.Invoke(list);
                }
                else
                    onFailed?.Invoke(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
            });
        }

        public void GetServerTime(Action<long> onSuccess = null, Action<ResponseStatus, string> onFailed = null)
        {
            // Sends an empty parameter dictionary; the request needs no input.
            requestHandler.SendRequest("getservertime", new Dictionary<string, object>(), (responseData, success, status) =>
            {
                if (success)
                {
                    long serverTimeMs = 0;
                    try
                    {
                        // A missing "serverTime" is reported as a failure, unlike
                        // GetBetaPermission, which falls back to 0.
                        serverTimeMs = responseData.GetRequiredValue<long>("serverTime");
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        if (onFailed != null)
                        {
                            onFailed(status, e.Message);
                        }
                        return;
                    }
                    if (onSuccess != null)
                    {
                        onSuccess(serverTimeMs);
                    }
                }
                else if (onFailed != null)
                {
                    onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                }
            });
        }
        
        /// <summary>
        /// Only the string under the wrapper's "Payload" key is sent. The store name,
        /// "subscriptions" validation and a non-sandbox flag are fixed.
        /// </summary>
        public void ValidateStoreReceipt(string receipt, Action<IDictionary<string, object>> onSuccess, Action<string> onFailure) {
            // Null or empty input fails at once without a request.
            if (string.IsNullOrEmpty(receipt)) {
                onFailure("No receipt.");
                return;
            }
            var store = "google";

            var wrapper = JSON.DeserializeString(receipt);
            object obj;
            if (!wrapper.TryGetValue("Payload", out obj)) {
                onFailure("No receipt found");
                return;
            }
            // A payload that is not a string becomes null through "as" and is sent as a null
            // receipt.
            var payload = obj as String;
            var input = new Dictionary<string, object>();
            input["store"] = store;
            input["receipt"] = payload;
            
            input["validation"] = "subscriptions";
            input["isSandbox"] = false;
            // Goes through the virtual SendRequest rather than requestHandler directly, so a
            // subclass override sees this call. Only the success flag is checked.
            SendRequest("validatestorereceipt", input, (response, success, status) =>
            {
                if (success){
                    // Hands the caller the full response dictionary without parsing any of it.
                    onSuccess(response);
                }
                else {
                    onFailure(response.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                }
            });
        }

        /// <summary>
        /// Virtual, so subclasses can add per-poll work. The base only forwards to the handler.
        /// </summary>
        public virtual void Poll()
        {
            requestHandler.Poll();
        }
    }
}
