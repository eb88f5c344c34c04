// Stand-in for the game's online server (the TurboNet servlets): the replies each servlet builds from the request and the stored state; not the real service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LocalServer
{
    public partial class GameServer
    {
        Dictionary<string, Func<Request, JsonObject>> servlets;
        Dictionary<string, Func<Request, Reply>> rawServlets;

        static readonly string[] providers = { "facebook", "twitter", "googleplay", "gamecenter", "gamecircle" };
        static readonly string[] environments = { "redwoodforest", "junkyard", "stadium", "desert", "favela" };
        // Jam rounds follow one another from this Monday, each JamRoundLength long (a week unless
        // set); each round has three levels.
        public static readonly DateTime jamEpoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        const int jamLevels = 3;

        public TimeSpan JamRoundLength { get; set; } = TimeSpan.FromDays(7);

        void RegisterServlets()
        {
            servlets = new Dictionary<string, Func<Request, JsonObject>>
            {
                ["getservertime"] = r => new JsonObject(),
                ["isconnected"] = IsConnected,
                ["isusernameavailable"] = IsUsernameAvailable,
                ["updateuser"] = UpdateUser,
                ["getuser"] = GetUser,
                ["getuserdata"] = GetUserData,
                ["setuserdata"] = SetUserData,
                ["setuserdatasession"] = SetUserDataSession,
                ["getprogressions"] = GetProgressions,
                ["getuseravatar"] = GetUserAvatar,
                ["uploaduseravatar"] = UploadUserAvatar,
                ["uploaduseravatar/upload"] = UploadUserAvatarBlob,
                ["sethighscore"] = SetHighscore,
                ["sethighscore/upload"] = SetHighscoreBlob,
                ["gethighscores"] = GetHighscores,
                ["getleaderboardpage"] = GetLeaderboardPage,
                ["getfriendleaderboard"] = GetFriendLeaderboard,
                ["getfollowingleaderboard"] = r => new JsonObject { ["highscores"] = Rows(Board(Str(r.data, "boardId")).Values.Where(s => s.userId == r.Me.id || r.Me.following.Contains(s.userId))) },
                ["getbestscoreglobal"] = GetBestScoreGlobal,
                ["getbestscores"] = r => new JsonObject { ["bestScores"] = new JsonArray(Strings(r.data, "boardIds").Where(b => Sorted(b).Count > 0).Select(b => (JsonNode)BestScore(b)).ToArray()) },
                ["getboardleaders"] = r => new JsonObject { ["leaders"] = new JsonArray(Strings(r.data, "boardIds").Where(b => Sorted(b).Count > 0).Select(b => (JsonNode)ScoreJson(Sorted(b)[0], b, r.user)).ToArray()) },
                ["getbetterhighscore"] = GetBetterHighscore,
                ["getmultiplehighscores"] = GetMultipleHighscores,
                ["getrankfromscore"] = GetRankFromScore,
                ["gethighscoreatrank"] = GetHighscoreAtRank,
                ["gethighscoreatscore"] = GetHighscoreAtScore,
                ["getrivals"] = GetRivals,
                ["setfollowing"] = SetFollowing,
                ["setunfollowed"] = r => { r.Me.following.Remove(Str(r.data, "userId") ?? ""); return null; },
                ["isfollowing"] = r => new JsonObject { ["isFollowing"] = Flags(Strings(r.data, "userIds"), id => r.Me.following.Contains(id)) },
                ["isfollowingme"] = r => new JsonObject { ["isFollowingMe"] = Flags(Strings(r.data, "userIds"), id => Find(id) != null && Find(id).following.Contains(r.Me.id)) },
                ["getfollowing"] = GetFollowing,
                ["setnotificationsettings"] = SetNotificationSettings,
                ["getnotificationsettings"] = r => new JsonObject { ["settings"] = StringArray(r.Me.notificationSettings), ["deviceTokens"] = StringArray(r.Me.deviceTokens), ["frequency"] = r.Me.notificationFrequency },
                ["setnotificationfrequency"] = SetNotificationFrequency,
                ["jam/getcurrentround"] = r => CurrentRound(r.user),
                ["jam/updateroundstats"] = UpdateRoundStats,
                ["jam/registeremail"] = r => { r.Me.email = Str(r.data, "email") ?? r.Me.email; state.registeredEmails.Add(r.Me.id + " " + Str(r.data, "email") + " " + Str(r.data, "roundId")); return null; },
                ["getcurrentevent"] = r => JamEvent(null),
                ["getevent"] = r => JamEvent(Str(r.data, "eventId")),
                ["getcurrentgameevents"] = r => new JsonObject { ["events"] = gameEvents.DeepClone() },
                ["validatestorereceipt"] = r => throw new ServletError("FAILED", "Receipt is not valid (store: " + Str(r.data, "store") + ")"),
                ["getbetapermission"] = r => new JsonObject { ["task"] = Str(r.data, "task"), ["timeleft"] = 0 },
                ["poweruserconnected"] = r => { state.powerUsers.Add(Str(r.data, "twitterId") + " " + Str(r.data, "twitterHandle") + " " + Long(r.data, "numFollowers")); return null; },
                ["sendbugreport"] = r => { state.sentBugReports.Add(r.data.ToJsonString()); return null; },
                ["pvp/getlevels"] = r => new JsonObject { ["levels"] = new JsonArray() },
                ["pvp/getchallengeusersettings"] = r => new JsonObject { ["isTauntEnabled"] = r.Me.tauntEnabled },
                ["pvp/setchallengeusersettings"] = r => { r.Me.tauntEnabled = Bool(r.data, "isTauntEnabled", r.Me.tauntEnabled); return null; },
                ["pvp/getchallenges"] = r => new JsonObject { ["challenges"] = new JsonArray(), ["cursor"] = null },
                ["pvp/getchallengesforopponent"] = r => new JsonObject { ["challenges"] = new JsonArray(), ["cursor"] = null },
                ["pvp/getbadges"] = r => new JsonObject { ["numberOfInvites"] = 0, ["numberOfReciprocations"] = 0 },
                ["pvp/clearbadges"] = r => null,
                ["pvp/findrandomchallenge"] = r => new JsonObject { ["tryAgain"] = false, ["challenge"] = null },
            };
            // Challenges are never created here, so every request about one finds none.
            foreach (var p in new[] { "createchallenge", "createrandomchallenge", "continuechallenge", "updatechallenge", "updatechallengetime",
                "finishchallenge", "declinechallenge", "deletechallenge", "pokechallenge", "claimreward", "getchallengeresults" })
            {
                string name = p;
                servlets["pvp/" + name] = r => { _ = r.Me; throw new ServletError("FAILED", "No challenge for pvp/" + name + " on this server"); };
            }
            foreach (var p in providers)
            {
                string provider = p;
                servlets["login/" + provider] = r => Login(r, provider);
                servlets["login/attach/" + provider] = r => Attach(r, provider);
            }
            rawServlets = new Dictionary<string, Func<Request, Reply>>
            {
                ["gethighscoreblob"] = r => BlobReply(Entry(Str(r.data, "boardId"), Str(r.data, "userId")), Str(r.data, "boardId") + "/" + Str(r.data, "userId")),
                ["getblob"] = r => BlobReply(state.boards.Values.SelectMany(b => b.Values).FirstOrDefault(s => s.blobKey != null && s.blobKey == Str(r.data, "blobKey")), Str(r.data, "blobKey")),
            };
        }

        // GET: the server config, the event files of the content folder, the tracks (Tracks.cs),
        // avatars, and flags: no flag art is had, so each nation's flag is a blank placeholder of the
        // folder's width (png250px: 250 by 150).
        Reply Get(string path)
        {
            if (path.StartsWith("app/") && path.EndsWith("/config.json"))
            {
                var answer = WithResult("SUCCESS", (JsonObject)config.DeepClone());
                answer["serverTime"] = Now();
                return Reply.Json(answer, "config");
            }
            if (path.StartsWith("content/events/"))
                return ContentFile(path);
            if (path == "content/premium-tracks/corrections.json")
                return Reply.Json(new JsonObject { ["filenames"] = new JsonObject() }, "corrections");
            if (path.StartsWith("avatar/"))
            {
                string id = path.Substring("avatar/".Length);
                int size = id.IndexOf("=s", StringComparison.Ordinal);
                var a = Find(size < 0 ? id : id.Substring(0, size));
                return a != null && a.avatar != null ? Reply.Bytes(a.avatar, "image/png") : Reply.NotFound(path);
            }
            if (Regex.IsMatch(path, @"^flags/png250px/[^/]+\.png$"))
                return Reply.Bytes(blankFlag, "image/png");
            return Reply.NotFound(path);
        }

        static readonly byte[] blankFlag = new UnityEngine.Texture2D(250, 150, UnityEngine.TextureFormat.RGBA32, false).EncodeToPNG();

        #region Accounts

        Account Find(string userId)
        {
            Account a;
            return userId != null && state.users.TryGetValue(userId, out a) ? a : null;
        }

        Account FindBy(Func<Account, bool> match)
        {
            return state.users.Values.FirstOrDefault(match);
        }

        static string ProviderId(Account a, string provider)
        {
            switch (provider)
            {
                case "facebook": return a.appFacebookId ?? a.facebookId;
                case "twitter": return a.twitterId;
                case "googleplay": return a.googlePlayId;
                case "gamecenter": return a.gameCenterId;
                default: return a.gameCircleId;
            }
        }

        static void SetProviderId(Account a, string provider, string id, JsonObject data)
        {
            switch (provider)
            {
                case "facebook":
                    a.appFacebookId = id == null ? null : Str(data, "appFacebookId");
                    a.facebookId = id == null ? null : Str(data, "facebookId") ?? a.facebookId;
                    break;
                case "twitter": a.twitterId = id; break;
                case "googleplay": a.googlePlayId = id; break;
                case "gamecenter": a.gameCenterId = id; break;
                default: a.gameCircleId = id; break;
            }
        }

        static bool HasFacebookId(Account a, string id)
        {
            return id != null && (a.facebookId == id || a.appFacebookId == id);
        }

        // The id the request signs in with, and a check of the token it must carry.
        static string RequestedId(Request r, string provider)
        {
            string id = provider == "facebook" ? Str(r.data, "appFacebookId") ?? Str(r.data, "facebookId")
                : provider == "twitter" ? Str(r.data, "twitterId") : Str(r.data, "playerId");
            if (string.IsNullOrEmpty(id)) throw new ServletError("WRONG_PARAMETERS", "No " + provider + " id in the request");
            if (provider == "facebook" && string.IsNullOrEmpty(Str(r.data, "accessToken")))
                throw new ServletError("INVALID_ACCESS_TOKEN", "No Facebook access token");
            if (provider == "twitter" && (string.IsNullOrEmpty(Str(r.data, "accessToken")) || string.IsNullOrEmpty(Str(r.data, "accessTokenSecret"))))
                throw new ServletError("INVALID_ACCESS_TOKEN", "No Twitter access token");
            return id;
        }

        Account FindByProvider(string provider, string id, JsonObject data)
        {
            if (provider == "facebook")
                return FindBy(a => HasFacebookId(a, Str(data, "appFacebookId")) || HasFacebookId(a, Str(data, "facebookId")));
            return FindBy(a => ProviderId(a, provider) == id);
        }

        // Signs in with a sign-in service's id; the first sign-in makes the account (without a
        // username, which the game asks for next).
        JsonObject Login(Request r, string provider)
        {
            string id = RequestedId(r, provider);
            var a = FindByProvider(provider, id, r.data);
            if (a == null)
            {
                a = new Account { id = "user-" + state.nextId++, password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
                a.name = Str(r.data, "name") ?? (provider == "facebook" ? "Facebook player" : provider == "twitter" ? "Twitter player" : "Player");
                SetProviderId(a, provider, id, r.data);
                state.users[a.id] = a;
            }
            var reply = new JsonObject { ["userId"] = a.id, ["password"] = a.password, ["name"] = a.name, ["username"] = a.username, ["gender"] = a.gender };
            if (provider == "twitter")
            {
                reply["twitterId"] = a.twitterId;
                reply["twitterHandle"] = a.twitterHandle ?? "player" + a.twitterId;
            }
            return reply;
        }

        // Links one more sign-in service to the signed-in account.
        JsonObject Attach(Request r, string provider)
        {
            var me = r.Me;
            string id = RequestedId(r, provider);
            var owner = FindByProvider(provider, id, r.data);
            if (owner != null && owner != me)
            {
                if (!Bool(r.data, "takeOverAccountLogin"))
                    throw new ServletError("BELONGS_TO_OTHER_USER", "This " + provider + " account belongs to another user");
                SetProviderId(owner, provider, null, r.data);
            }
            SetProviderId(me, provider, id, r.data);
            if (provider != "twitter") return null;
            return new JsonObject { ["twitterId"] = me.twitterId, ["twitterHandle"] = me.twitterHandle ?? "player" + me.twitterId };
        }

        JsonObject IsConnected(Request r)
        {
            var d = r.data;
            var a = FindBy(x => HasFacebookId(x, Str(d, "facebookId")) || HasFacebookId(x, Str(d, "appFacebookId"))
                || Same(x.twitterId, Str(d, "twitterId")) || Same(x.email, Str(d, "email")) || Same(x.googlePlayId, Str(d, "googlePlayId"))
                || Same(x.gameCenterId, Str(d, "gameCenterId")) || Same(x.gameCircleId, Str(d, "gameCircleId")) || Same(x.steamId, Str(d, "steamId")));
            return a == null ? new JsonObject() : new JsonObject { ["userId"] = a.id, ["username"] = a.username };
        }

        static bool Same(string a, string b)
        {
            return a != null && a == b;
        }

        Account FindByUsername(string username)
        {
            return username == null ? null : FindBy(a => string.Equals(a.username, username, StringComparison.OrdinalIgnoreCase));
        }

        JsonObject IsUsernameAvailable(Request r)
        {
            string name = (Str(r.data, "username") ?? "").Trim();
            var owner = FindByUsername(name);
            bool available = name.Length > 0 && (owner == null || owner == r.user);
            string suggestion = null;
            for (int n = 2; !available && name.Length > 0 && suggestion == null; n++)
            {
                if (FindByUsername(name + n) == null) suggestion = name + n;
            }
            return new JsonObject { ["available"] = available, ["suggestion"] = suggestion };
        }

        JsonObject UpdateUser(Request r)
        {
            var me = r.Me;
            string name = (Str(r.data, "username") ?? "").Trim();
            if (name.Length == 0) throw new ServletError("WRONG_PARAMETERS", "No username");
            var owner = FindByUsername(name);
            if (owner != null && owner != me) throw new ServletError("BELONGS_TO_OTHER_USER", "Username " + name + " is taken");
            me.username = name;
            return null;
        }

        JsonObject UserJson(Account a)
        {
            return new JsonObject
            {
                ["userId"] = a.id, ["username"] = a.username, ["name"] = a.name, ["gender"] = a.gender,
                ["facebookId"] = a.facebookId ?? a.appFacebookId, ["twitterId"] = a.twitterId, ["twitterHandle"] = a.twitterHandle,
            };
        }

        // The player's public profile as the game last uploaded it (user data "public-profile").
        static JsonObject PublicProfile(Account a)
        {
            string json;
            if (!a.data.TryGetValue("public-profile", out json)) return null;
            try { return JsonNode.Parse(json) as JsonObject; }
            catch (Exception) { return null; }
        }

        JsonObject GetUser(Request r)
        {
            var a = Find(Str(r.data, "userId")) ?? FindByUsername(Str(r.data, "username"));
            if (a == null) return new JsonObject();
            var o = UserJson(a);
            long jamAttempts = state.jamAttempts.Values.Sum(round => round.TryGetValue(a.id, out var l) ? l.Sum() : 0);
            o["level"] = a.level;
            o["paragon"] = a.paragon;
            var profile = PublicProfile(a);
            o["experience"] = Long(profile, "profile experience") ?? 0;
            o["experienceProgress"] = Double(profile, "profile levelProgress");
            o["jamAttempts"] = jamAttempts;
            o["following"] = a.following.Count;
            o["followers"] = state.users.Values.Count(x => x.following.Contains(a.id));
            o["hasCountedFollowing"] = true;
            o["hasCountedFollowers"] = true;
            return o;
        }

        JsonObject GetProgressions(Request r)
        {
            var progressions = new JsonObject();
            foreach (var id in Strings(r.data, "userIds"))
            {
                var a = Find(id);
                if (a != null) progressions[id] = new JsonObject { ["level"] = a.level, ["levelProgress"] = Double(PublicProfile(a), "profile levelProgress") };
            }
            return new JsonObject { ["progressions"] = progressions };
        }

        #endregion

        #region User data and its session

        long NextTimestamp(Account a)
        {
            a.dataTimestamp = Math.Max(Now(), a.dataTimestamp + 1);
            return a.dataTimestamp;
        }

        // The asked keys of a player's data (all when none are asked); another player sees only
        // the public ones, the owner also the wallet and the data timestamp.
        JsonObject GetUserData(Request r)
        {
            var target = Str(r.data, "userId") != null ? Find(Str(r.data, "userId")) : r.user;
            if (target == null && Str(r.data, "userId") == null) throw new ServletError("WRONG_PARAMETERS", "No userId and no signed-in user");
            bool own = target != null && target == r.user;
            var data = new JsonObject();
            var keys = Strings(r.data, "keys");
            if (target != null)
            {
                foreach (var kv in target.data)
                {
                    if ((keys.Count == 0 || keys.Contains(kv.Key)) && (own || target.publicKeys.Contains(kv.Key)))
                        data[kv.Key] = kv.Value;
                }
            }
            var reply = new JsonObject { ["data"] = data };
            if (own)
            {
                reply["userDataTimestamp"] = target.dataTimestamp;
                if (target.virtualGoods != null)
                {
                    var bought = new JsonObject();
                    foreach (var kv in target.boughtCurrencies) bought[kv.Key] = kv.Value;
                    reply["wallet"] = new JsonObject { ["boughtCurrencies"] = bought, ["virtualGoods"] = target.virtualGoods, ["virtualPurchaseLog"] = StringArray(target.virtualPurchaseLog) };
                }
            }
            return reply;
        }

        // Stores the uploaded data unless another device owns the session.
        JsonObject SetUserData(Request r)
        {
            var me = r.Me;
            string ownerId = Str(r.data, "ownerId");
            if (me.sessionOwner != null && me.sessionOwner != ownerId)
                return new JsonObject { ["didSetUserData"] = false, ["isGameVersionBlocked"] = false };
            me.sessionOwner = ownerId;
            var data = r.data["data"] as JsonObject;
            var isPublic = r.data["isPublic"] as JsonObject;
            if (data != null)
            {
                foreach (var kv in data)
                {
                    string value;
                    if (kv.Value is JsonValue v && v.TryGetValue(out value)) me.data[kv.Key] = value;
                    else me.data.Remove(kv.Key);
                    if (Bool(isPublic, kv.Key)) me.publicKeys.Add(kv.Key);
                    else me.publicKeys.Remove(kv.Key);
                }
            }
            var wallet = r.data["wallet"] as JsonObject;
            if (wallet != null) MergeWallet(me, wallet);
            me.level = Long(r.data, "level") ?? me.level;
            me.paragon = Long(r.data, "paragon") ?? me.paragon;
            NextTimestamp(me);
            return new JsonObject { ["didSetUserData"] = true, ["isGameVersionBlocked"] = false };
        }

        // virtualGoods and the purchase log replace the stored ones; each purchase batch (install
        // id and send count) adds its currencies once.
        static void MergeWallet(Account me, JsonObject wallet)
        {
            me.virtualGoods = Str(wallet, "virtualGoods") ?? me.virtualGoods ?? "{}";
            if (wallet["virtualPurchaseLog"] is JsonArray) me.virtualPurchaseLog = Strings(wallet, "virtualPurchaseLog");
            var batch = wallet["newRealMoneyPurchases"] as JsonObject;
            var purchases = batch == null ? null : batch["purchases"] as JsonArray;
            if (purchases == null || !me.purchaseBatches.Add(Str(batch, "installId") + "#" + Long(batch, "sendCount"))) return;
            foreach (var p in purchases)
            {
                var currencies = (p as JsonObject)?["currencies"] as JsonObject;
                if (currencies == null) continue;
                foreach (var kv in currencies)
                {
                    long had;
                    me.boughtCurrencies.TryGetValue(kv.Key, out had);
                    me.boughtCurrencies[kv.Key] = had + (LongOf(kv.Value) ?? 0);
                }
            }
        }

        // A device takes the session when nobody holds it, it holds it already, or it has seen the
        // latest data.
        JsonObject SetUserDataSession(Request r)
        {
            var me = r.Me;
            string ownerId = Str(r.data, "ownerId");
            bool take = me.sessionOwner == null || me.sessionOwner == ownerId || Long(r.data, "lastTimestamp") == me.dataTimestamp;
            if (take && me.sessionOwner != ownerId)
            {
                me.sessionOwner = ownerId;
                NextTimestamp(me);
            }
            return new JsonObject
            {
                ["didTakeOwnership"] = take, ["lastTimestamp"] = me.dataTimestamp, ["isGameVersionBlocked"] = false, ["serverOwnerId"] = me.sessionOwner,
            };
        }

        JsonObject GetUserAvatar(Request r)
        {
            var a = Find(Str(r.data, "userId"));
            bool chosen = a != null && a.hasChosenAvatar;
            return new JsonObject { ["hasChosenAvatar"] = chosen, ["imageUrl"] = chosen && a.avatar != null ? Url + "/avatar/" + a.id : null };
        }

        JsonObject UploadUserAvatar(Request r)
        {
            var me = r.Me;
            if (!Bool(r.data, "clearAvatar")) return new JsonObject { ["uploadUrl"] = Url + "/uploaduseravatar/upload" };
            me.avatar = null;
            me.hasChosenAvatar = true;
            return null;
        }

        JsonObject UploadUserAvatarBlob(Request r)
        {
            var me = r.Me;
            byte[] blob;
            if (!r.fields.TryGetValue("blob", out blob) || blob.Length == 0) throw new ServletError("WRONG_PARAMETERS", "No avatar blob");
            me.avatar = blob;
            me.hasChosenAvatar = true;
            return null;
        }

        #endregion

        #region Highscores

        // A board nobody scored on reads as empty; only a new score stores it.
        Dictionary<string, BoardScore> Board(string boardId, bool create = false)
        {
            if (boardId == null) throw new ServletError("WRONG_PARAMETERS", "No boardId");
            Dictionary<string, BoardScore> board;
            if (state.boards.TryGetValue(boardId, out board)) return board;
            board = new Dictionary<string, BoardScore>();
            if (create) state.boards[boardId] = board;
            return board;
        }

        static int Compare(BoardScore a, BoardScore b)
        {
            int c = a.score.CompareTo(b.score);
            if (c == 0) c = (a.secondaryScore ?? 0).CompareTo(b.secondaryScore ?? 0);
            return c != 0 ? c : string.CompareOrdinal(a.userId, b.userId);
        }

        static List<BoardScore> SortedOf(IEnumerable<BoardScore> scores)
        {
            var list = scores.ToList();
            list.Sort(Compare);
            return list;
        }

        List<BoardScore> Sorted(string boardId)
        {
            return SortedOf(Board(boardId).Values);
        }

        BoardScore Entry(string boardId, string userId)
        {
            BoardScore s;
            return userId != null && Board(boardId).TryGetValue(userId, out s) ? s : null;
        }

        JsonObject ScoreJson(BoardScore s, string boardId = null, Account viewer = null)
        {
            var o = UserJson(Find(s.userId) ?? new Account { id = s.userId });
            o["score"] = s.score;
            if (s.secondaryScore.HasValue) o["secondaryScore"] = s.secondaryScore.Value;
            o["attempts"] = s.attempts;
            if (boardId != null) o["boardId"] = boardId;
            if (viewer != null) o["isFriend"] = viewer.following.Contains(s.userId);
            return o;
        }

        JsonArray Rows(IEnumerable<BoardScore> scores)
        {
            return new JsonArray(SortedOf(scores).Select(s => (JsonNode)ScoreJson(s)).ToArray());
        }

        // Keeps the player's best on each board (the first id is the score's own board, the others
        // the all-time, national and regional ones); with a replay, the reply names where to upload it.
        JsonObject SetHighscore(Request r)
        {
            var me = r.Me;
            var boardIds = Strings(r.data, "boardId");
            var names = Strings(r.data, "boardName");
            long? score = Long(r.data, "score");
            if (boardIds.Count == 0 || score == null) throw new ServletError("WRONG_PARAMETERS", "No boardId or score");
            var sent = new BoardScore { userId = me.id, score = score.Value, secondaryScore = Long(r.data, "secondaryScore") };
            for (int i = 0; i < boardIds.Count; i++)
            {
                var board = Board(boardIds[i], true);
                if (i < names.Count) state.boardNames[boardIds[i]] = names[i];
                BoardScore old;
                if (!board.TryGetValue(me.id, out old))
                {
                    board[me.id] = old = new BoardScore { userId = me.id, score = sent.score, secondaryScore = sent.secondaryScore };
                }
                else if (Compare(sent, old) < 0 || (sent.score == old.score && sent.secondaryScore == old.secondaryScore))
                {
                    old.score = sent.score;
                    old.secondaryScore = sent.secondaryScore;
                    old.blob = null;
                    old.blobKey = null;
                }
                old.attempts++;
            }
            foreach (var passed in Strings(r.data, "passedUserIds"))
            {
                long points;
                me.rivals.TryGetValue(passed, out points);
                me.rivals[passed] = points + 1;
            }
            var reply = new JsonObject { ["invalid"] = false };
            if (!Bool(r.data, "blobless", true)) reply["uploadUrl"] = Url + "/sethighscore/upload";
            return reply;
        }

        // The replay of a score sent just before: kept with the player's entry on each board that
        // still holds that score.
        JsonObject SetHighscoreBlob(Request r)
        {
            var me = r.Me;
            byte[] blob;
            if (!r.fields.TryGetValue("blob", out blob) || blob.Length == 0) throw new ServletError("WRONG_PARAMETERS", "No blob");
            long? score = Long(r.data, "score");
            long? secondary = Long(r.data, "secondaryScore");
            foreach (var boardId in Strings(r.data, "boardId"))
            {
                var s = Entry(boardId, me.id);
                if (s == null || s.score != score || s.secondaryScore != secondary) continue;
                s.blob = blob;
                s.blobKey = "blob-" + state.nextId++;
            }
            return new JsonObject { ["invalid"] = false };
        }

        static Reply BlobReply(BoardScore s, string what)
        {
            return s != null && s.blob != null ? Reply.Bytes(s.blob, "application/octet-stream") : Reply.NotFound("replay " + what);
        }

        JsonObject GetHighscores(Request r)
        {
            var user = Str(r.data, "userId") != null ? Find(Str(r.data, "userId")) : r.Me;
            var list = new JsonArray();
            foreach (var boardId in Strings(r.data, "boardIds"))
            {
                var s = user == null ? null : Entry(boardId, user.id);
                if (s == null) continue;
                var o = new JsonObject { ["boardId"] = boardId, ["score"] = s.score, ["attempts"] = s.attempts };
                if (s.secondaryScore.HasValue) o["secondaryScore"] = s.secondaryScore.Value;
                list.Add(o);
            }
            return new JsonObject { ["highscores"] = list };
        }

        // Pages of pageSize rows; the cursor is the offset of the next page.
        JsonObject GetLeaderboardPage(Request r)
        {
            var sorted = Sorted(Str(r.data, "boardId"));
            int size = (int)Math.Max(1, Long(r.data, "pageSize") ?? 20);
            int offset;
            if (!int.TryParse(Str(r.data, "cursor"), out offset)) offset = 0;
            offset = Math.Clamp(offset, 0, sorted.Count);
            var page = sorted.Skip(offset).Take(size).Select(s => (JsonNode)ScoreJson(s)).ToArray();
            return new JsonObject
            {
                ["highscores"] = new JsonArray(page),
                ["nextPageCursor"] = offset + size < sorted.Count ? (offset + size).ToString() : null,
            };
        }

        JsonObject GetFriendLeaderboard(Request r)
        {
            var fb = Strings(r.data, "facebookIds");
            var tw = Strings(r.data, "twitterIds");
            var gc = Strings(r.data, "gameCenterIds");
            var gp = Strings(r.data, "googlePlayIds");
            return new JsonObject
            {
                ["highscores"] = Rows(Board(Str(r.data, "boardId")).Values.Where(s =>
                {
                    var a = Find(s.userId);
                    return a != null && (fb.Contains(a.facebookId) || fb.Contains(a.appFacebookId) || tw.Contains(a.twitterId)
                        || gc.Contains(a.gameCenterId) || gp.Contains(a.googlePlayId));
                })),
            };
        }

        JsonObject BestScore(string boardId)
        {
            var o = ScoreJson(Sorted(boardId)[0]);
            o["board"] = boardId;
            return o;
        }

        JsonObject GetBestScoreGlobal(Request r)
        {
            string boardId = Str(r.data, "boardId");
            if (Sorted(boardId).Count == 0) throw new ServletError("FAILED", "No scores on board " + boardId);
            return BestScore(boardId);
        }

        // Other players' scores on a board, best first.
        List<BoardScore> Others(string boardId, Account me)
        {
            return Sorted(boardId).Where(s => me == null || s.userId != me.id).ToList();
        }

        // The closest score that beats the reference (the best one without a reference).
        JsonObject GetBetterHighscore(Request r)
        {
            string boardId = Str(r.data, "boardId");
            long? reference = Long(r.data, "referenceScore");
            var better = Others(boardId, r.user).Where(s => reference == null || s.score < reference.Value).ToList();
            var pick = better.Count == 0 ? null : reference == null ? better[0] : better[better.Count - 1];
            return new JsonObject { ["highscore"] = pick == null ? null : ScoreJson(pick, boardId, r.user) };
        }

        // Up to betterCount scores above and worseCount below the reference (default: the
        // player's own), each list from the reference outwards.
        JsonObject GetMultipleHighscores(Request r)
        {
            string boardId = Str(r.data, "boardId");
            var mine = r.user == null ? null : Entry(boardId, r.user.id);
            long? reference = Long(r.data, "referenceScore") ?? mine?.score;
            var others = Others(boardId, r.user);
            var better = others.Where(s => reference == null || s.score < reference.Value).Reverse().Take((int)(Long(r.data, "betterCount") ?? 0));
            var worse = others.Where(s => reference != null && s.score >= reference.Value).Take((int)(Long(r.data, "worseCount") ?? 0));
            return new JsonObject
            {
                ["betterScores"] = new JsonArray(better.Select(s => (JsonNode)ScoreJson(s, boardId)).ToArray()),
                ["worseScores"] = new JsonArray(worse.Select(s => (JsonNode)ScoreJson(s, boardId)).ToArray()),
            };
        }

        // The 0-based rank of each given score (or of the player's own) among the other players'
        // scores; a board with no score to rank gives only its id.
        JsonObject GetRankFromScore(Request r)
        {
            var boardIds = Strings(r.data, "boardIds");
            var scores = Longs(r.data, "scores");
            var ranks = new JsonArray();
            for (int i = 0; i < boardIds.Count; i++)
            {
                string boardId = boardIds[i];
                long? given = scores != null && i < scores.Count ? scores[i] : null;
                var mine = r.user == null ? null : Entry(boardId, r.user.id);
                var rank = new JsonObject { ["boardId"] = boardId };
                var ranked = given.HasValue ? new BoardScore { userId = r.user?.id ?? "", score = given.Value } : mine;
                if (ranked != null)
                {
                    var others = Others(boardId, r.user);
                    rank["rank"] = others.Count(s => Compare(s, ranked) < 0);
                    rank["numberOfScores"] = others.Count + 1;
                    rank["score"] = ranked.score;
                    if (ranked.secondaryScore.HasValue) rank["secondaryScore"] = ranked.secondaryScore.Value;
                }
                ranks.Add(rank);
            }
            return new JsonObject { ["ranks"] = ranks };
        }

        // An opponent near the normalized rank (0 best .. 1 last) whose replay can be raced.
        JsonObject GetHighscoreAtRank(Request r)
        {
            string boardId = Str(r.data, "boardId");
            var all = Sorted(boardId);
            var withReplay = all.Where(s => s.blob != null && (r.user == null || s.userId != r.user.id)).ToList();
            if (withReplay.Count == 0) return new JsonObject();
            int index = Math.Clamp((int)(Double(r.data, "normalizedRank") * withReplay.Count), 0, withReplay.Count - 1);
            var pick = withReplay[index];
            return new JsonObject
            {
                ["user"] = UserJson(Find(pick.userId) ?? new Account { id = pick.userId }),
                ["rank"] = all.IndexOf(pick), ["score"] = pick.score, ["numberOfScores"] = all.Count, ["blobKey"] = pick.blobKey,
            };
        }

        // The other player's score with a replay nearest to the reference score.
        JsonObject GetHighscoreAtScore(Request r)
        {
            string boardId = Str(r.data, "boardId");
            long reference = Long(r.data, "referenceScore") ?? 0;
            var pick = Others(boardId, r.user).Where(s => s.blob != null).OrderBy(s => Math.Abs(s.score - reference)).FirstOrDefault();
            return pick == null ? new JsonObject() : new JsonObject { ["score"] = ScoreJson(pick, boardId) };
        }

        // Players this one passed most often (passedUserIds of sethighscore).
        JsonObject GetRivals(Request r)
        {
            var me = r.Me;
            int limit = (int)(Long(r.data, "limit") ?? 5);
            var rivals = me.rivals.OrderByDescending(kv => kv.Value).Take(limit).Select(kv =>
            {
                var o = UserJson(Find(kv.Key) ?? new Account { id = kv.Key });
                o["rivalryPoints"] = kv.Value;
                return (JsonNode)o;
            }).ToArray();
            return new JsonObject { ["rivals"] = new JsonArray(rivals) };
        }

        #endregion

        #region Follows and notification settings

        static JsonObject Flags(List<string> ids, Func<string, bool> test)
        {
            var o = new JsonObject();
            foreach (var id in ids) o[id] = test(id);
            return o;
        }

        static JsonArray StringArray(IEnumerable<string> items)
        {
            return new JsonArray(items.Select(s => (JsonNode)s).ToArray());
        }

        // Follows players by user id or by their Facebook or Twitter ids.
        JsonObject SetFollowing(Request r)
        {
            var me = r.Me;
            var ids = Strings(r.data, "userIds");
            var fb = Strings(r.data, "facebookIds");
            var tw = Strings(r.data, "twitterIds");
            var processed = new JsonArray();
            foreach (var a in state.users.Values.Where(a => a != me && (ids.Contains(a.id) || fb.Contains(a.facebookId) || fb.Contains(a.appFacebookId) || tw.Contains(a.twitterId))).ToList())
            {
                me.following.Add(a.id);
                processed.Add(new JsonObject { ["userId"] = a.id, ["facebookId"] = a.facebookId ?? a.appFacebookId, ["twitterId"] = a.twitterId, ["gameCenterId"] = a.gameCenterId });
            }
            return new JsonObject { ["processedUsers"] = processed };
        }

        JsonObject GetFollowing(Request r)
        {
            var followed = r.Me.following.Select(Find).Where(a => a != null).OrderBy(a => a.id, StringComparer.Ordinal).ToList();
            int size = (int)Math.Max(1, Long(r.data, "pageSize") ?? 50);
            int offset;
            if (!int.TryParse(Str(r.data, "cursor"), out offset)) offset = 0;
            offset = Math.Clamp(offset, 0, followed.Count);
            var page = followed.Skip(offset).Take(size).Select(a =>
            {
                var o = UserJson(a);
                o["level"] = a.level;
                o["paragon"] = a.paragon;
                return (JsonNode)o;
            }).ToArray();
            return new JsonObject
            {
                ["followedUsers"] = new JsonArray(page),
                ["nextPageCursor"] = offset + size < followed.Count ? (offset + size).ToString() : null,
            };
        }

        JsonObject SetNotificationSettings(Request r)
        {
            var me = r.Me;
            string add = Str(r.data, "addDeviceToken");
            string remove = Str(r.data, "removeDeviceToken");
            if (remove != null) me.deviceTokens.Remove(remove);
            if (add != null && !me.deviceTokens.Contains(add)) me.deviceTokens.Add(add);
            if (r.data["settings"] is JsonArray) me.notificationSettings = Strings(r.data, "settings");
            return null;
        }

        JsonObject SetNotificationFrequency(Request r)
        {
            var me = r.Me;
            string frequency = Str(r.data, "frequency");
            if (frequency != "INSTANTLY" && frequency != "DAILY" && frequency != "NEVER")
                throw new ServletError("WRONG_PARAMETERS", "Unknown frequency " + frequency);
            me.notificationFrequency = frequency;
            return null;
        }

        #endregion

        #region Jam

        // Whether the player raced in the round (sent attempts or set a time on it or one of its levels).
        bool PlayedRound(long week, Account me)
        {
            Dictionary<string, List<long>> attempts;
            if (state.jamAttempts.TryGetValue("jam-round-" + week, out attempts) && attempts.ContainsKey(me.id)) return true;
            for (int i = 0; i < jamLevels; i++)
                if (Entry("jam-" + week + "-" + (i + 1), me.id) != null) return true;
            return Entry("jam-" + week, me.id) != null;
        }

        // The rounds in a row the player raced in, up to this round (or the one before while
        // this one is not raced yet).
        long StarStreak(long week, Account me)
        {
            if (me == null) return 0;
            long from = PlayedRound(week, me) ? week : week - 1, streak = 0;
            while (from - streak >= 0 && PlayedRound(from - streak, me)) streak++;
            return streak;
        }

        // The current round (times in server milliseconds), with the attempt counts sent so far
        // and the signed-in player's own attempts, best scores and star streak.
        JsonObject CurrentRound(Account me)
        {
            long week = (long)Math.Floor((DateTime.UtcNow - jamEpoch) / JamRoundLength);
            string id = "jam-round-" + week;
            var open = jamEpoch + JamRoundLength * week;
            Dictionary<string, List<long>> attempts;
            if (!state.jamAttempts.TryGetValue(id, out attempts)) attempts = new Dictionary<string, List<long>>();
            List<long> mine = null;
            if (me != null) attempts.TryGetValue(me.id, out mine);
            var players = new HashSet<string>(attempts.Keys);
            var levels = new JsonArray();
            for (int i = 0; i < jamLevels; i++)
            {
                string levelId = "jam-" + week + "-" + (i + 1);
                var level = new JsonObject
                {
                    ["id"] = levelId, ["name"] = "Jam " + week + " track " + (i + 1), ["designer"] = "server", ["boardId"] = levelId,
                    ["gameMode"] = "race", ["laps"] = 1, ["environment"] = environments[(int)((week + i) % environments.Length)],
                    ["attempts"] = attempts.Values.Sum(l => i < l.Count ? l[i] : 0), ["userAttempts"] = mine != null && i < mine.Count ? mine[i] : 0,
                };
                var best = me == null ? null : Entry(levelId, me.id);
                if (best != null)
                {
                    level["score"] = best.score;
                    if (best.secondaryScore.HasValue) level["secondaryScore"] = best.secondaryScore.Value;
                }
                players.UnionWith(Board(levelId).Keys);
                levels.Add(level);
            }
            return new JsonObject
            {
                ["id"] = id, ["name"] = "Jam round " + week, ["roundNumber"] = week, ["previousRoundId"] = "jam-round-" + (week - 1),
                ["openTime"] = new DateTimeOffset(open).ToUnixTimeMilliseconds(), ["closeTime"] = new DateTimeOffset(open + JamRoundLength).ToUnixTimeMilliseconds(),
                ["boardId"] = "jam-" + week, ["attempts"] = attempts.Values.Sum(l => l.Sum()), ["userAttempts"] = mine == null ? 0 : mine.Sum(),
                ["players"] = players.Count, ["starStreak"] = StarStreak(week, me), ["eventId"] = jamEvent == null ? null : Str(jamEvent, "id"), ["levels"] = levels,
            };
        }

        JsonObject UpdateRoundStats(Request r)
        {
            var me = r.Me;
            string roundId = Str(r.data, "roundId");
            var added = Longs(r.data, "attemptsSinceLastUpdate");
            if (roundId == null || added == null) throw new ServletError("WRONG_PARAMETERS", "No roundId or attempts");
            Dictionary<string, List<long>> round;
            if (!state.jamAttempts.TryGetValue(roundId, out round)) state.jamAttempts[roundId] = round = new Dictionary<string, List<long>>();
            List<long> mine;
            if (!round.TryGetValue(me.id, out mine)) round[me.id] = mine = new List<long>();
            for (int i = 0; i < added.Count; i++)
            {
                while (mine.Count <= i) mine.Add(0);
                mine[i] += Math.Max(0, added[i] ?? 0);
            }
            return null;
        }

        #endregion
    }
}
