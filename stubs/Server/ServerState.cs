// Stand-in for the game's online server (the TurboNet servlets): what the loopback stand-in stores; not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LocalServer
{
    // One player account: sign-in ids, the synced user data and session, follows, avatar, settings.
    public class Account
    {
        public string id, password, name, username, gender;
        public string facebookId, appFacebookId, twitterId, twitterHandle, googlePlayId, gameCenterId, gameCircleId, steamId, email;
        public Dictionary<string, string> data = new Dictionary<string, string>();
        public HashSet<string> publicKeys = new HashSet<string>();
        public long level = 1, paragon;
        public string sessionOwner;
        public long dataTimestamp;
        // The wallet as the game uploads it; bought currencies add up from the purchase batches.
        public string virtualGoods;
        public List<string> virtualPurchaseLog = new List<string>();
        public Dictionary<string, long> boughtCurrencies = new Dictionary<string, long>();
        public HashSet<string> purchaseBatches = new HashSet<string>();
        public HashSet<string> following = new HashSet<string>();
        public byte[] avatar;
        public bool hasChosenAvatar;
        public List<string> notificationSettings = new List<string>();
        public List<string> deviceTokens = new List<string>();
        public string notificationFrequency = "INSTANTLY";
        public bool tauntEnabled = true;
        public Dictionary<string, long> rivals = new Dictionary<string, long>();
    }

    // A player's best score on one board (lower is better, the secondary score breaks ties).
    public class BoardScore
    {
        public string userId;
        public long score;
        public long? secondaryScore;
        public long attempts;
        public string blobKey;
        public byte[] blob;
    }

    public class ServerState
    {
        public Dictionary<string, Account> users = new Dictionary<string, Account>();
        // boardId -> userId -> best score.
        public Dictionary<string, Dictionary<string, BoardScore>> boards = new Dictionary<string, Dictionary<string, BoardScore>>();
        public Dictionary<string, string> boardNames = new Dictionary<string, string>();
        // Jam roundId -> userId -> attempts per level.
        public Dictionary<string, Dictionary<string, List<long>>> jamAttempts = new Dictionary<string, Dictionary<string, List<long>>>();
        public List<string> registeredEmails = new List<string>();
        public List<string> powerUsers = new List<string>();
        // Each bug report as sent (its JSON data); named anew, as older files counted them as bugReports.
        public List<string> sentBugReports = new List<string>();
        public long nextId = 1;

        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        public static ServerState Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new ServerState();
            return JsonSerializer.Deserialize<ServerState>(File.ReadAllText(path), options) ?? new ServerState();
        }

        public void Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, options));
            File.Move(temp, path, true);
        }
    }
}
