using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// A player-vs-player challenge, mapped by field name (ObjectMapper) from the pvp servlets'
	/// "challenge" objects.
	/// </summary>
	public class Challenge
	{
		/// <summary>
		/// Sent as its name in pvp/getchallenges, so the names must match the server's.
		/// </summary>
		public enum Status
		{
			Active,
			Pending,
			Finished,
			Declined,
			Expired,
		}

		/// <summary>
		/// A player taking part in a challenge (also the user of a HighscoreAtRank).
		/// </summary>
		public class User
		{
			public string userId;
			public string username;
			public string name;
			public string facebookId;
			public string twitterId;
			public string twitterHandle;

			public User()
			{
			}

			/// <summary>
			/// Keys are the field names, so ObjectMapper reads the dictionary back into a User.
			/// </summary>
			public Dictionary<string, object> ToDictionary()
			{
				return new Dictionary<string, object> {
					{"userId", userId},
					{"username", username},
					{"name", name},
					{"facebookId", facebookId},
					{"twitterId", twitterId},
					{"twitterHandle", twitterHandle},
				};
			}

			public Profile ToProfile()
			{
				return new Profile() {
					userId = this.userId,
					name = this.username,
					realName = this.name,
					facebookId = this.facebookId,
					twitterId = this.twitterId,
					twitterHandle = this.twitterHandle,
					isFriend = false,
				};
			}
		}

		public string challengeId;
		public string previousChallengeId;
		public string boardId;
		public User challenger;
		public User opponent;
		public Status status;
		public float timeStart;
		public int round;
		public int wins;
		public int losses;
		public string level;
		public bool isMyTurn;

		public Challenge()
		{
		}

		public Challenge(string challengeId, string previousChallengeId, string boardId, User challenger, User opponent, Status status, float timeStart, int round, int wins, int losses, string level, bool isMyTurn)
		{
			this.challengeId = challengeId;
			this.previousChallengeId = previousChallengeId;
			this.boardId = boardId;
			this.challenger = challenger;
			this.opponent = opponent;
			this.status = status;
			this.timeStart = timeStart;
			this.round = round;
			this.wins = wins;
			this.losses = losses;
			this.level = level;
			this.isMyTurn = isMyTurn;
		}
	}
}
