/*
 * Holds two lists of other players' scores as a cacheable item. Two items are equal when both
 * lists are content-equal. Each Score is read from a dictionary by key name, and ToProfile turns
 * one into a Profile that is never marked as a friend.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	public class MultipleHighscores : CachedItem<MultipleHighscores>
	{
		public class Score : System.IEquatable<Score>
		{
			public string facebookId { get; internal set; }
			public string twitterId { get; internal set; }
			public string twitterHandle { get; internal set; }
			public string userId { get; internal set; }
			public string opponentUserId { get; internal set; }
			public string name { get; internal set; }
			public string username { get; internal set; }
			public string firstName { get; internal set; }
			public string lastName { get; internal set; }
			public long score { get; internal set; }
			public long? secondaryScore { get; internal set; }
			public long attempts { get; internal set; }

			public Score()
			{ }

			/// <summary>
			/// Keys that are absent leave the string properties at GetValue's default, while score
			/// and attempts fall back to 0.
			/// </summary>
			public Score(Dictionary<string, object> dict)
			{
				facebookId = dict.GetValue<string>("facebookId");
				twitterId = dict.GetValue<string>("twitterId");
				twitterHandle = dict.GetValue<string>("twitterHandle");
				userId = dict.GetValue<string>("userId");
				opponentUserId = dict.GetValue<string>("opponentUserId");
				name = dict.GetValue<string>("name");
				username = dict.GetValue<string>("username");
				firstName = dict.GetValue<string>("firstName");
				lastName = dict.GetValue<string>("lastName");
				score = dict.GetValue<long>("score", 0L);
				secondaryScore = dict.GetValue<long>("secondaryScore");
				attempts = dict.GetValue<long>("attempts", 0L);
			}

			/// <summary>
			/// The profile's name comes from username, not from the name property.
			/// </summary>
			public Profile ToProfile()
			{
				return new Profile()
				{
					userId = this.userId,
					name = this.username,
					facebookId = this.facebookId,
					twitterId = this.twitterId,
					twitterHandle = this.twitterHandle,
					isFriend = false,
				};
			}

			/// <summary>
			/// Field-by-field equality over all twelve properties, with secondaryScore compared as
			/// a nullable, so null equals only null.
			/// </summary>
			public bool Equals(Score other)
			{
				bool isEqual;
				if (facebookId == other.facebookId
					&& twitterId == other.twitterId
					&& twitterHandle == other.twitterHandle
					&& userId == other.userId
					&& opponentUserId == other.opponentUserId
					&& name == other.name
					&& username == other.username
					&& firstName == other.firstName
					&& lastName == other.lastName
					&& score == other.score
					&& secondaryScore == other.secondaryScore
					&& attempts == other.attempts)
				{
					isEqual = true;
				}
				else
				{
					isEqual = false;
				}

				return isEqual;
			}
		}

		public MultipleHighscores() : base()
		{
		}

		public List<Score> betterScores { get; internal set; }
		public List<Score> worseScores { get; internal set; }

		/// <summary>
		/// Both list comparisons run even when the first one fails, and the result is true only if
		/// both lists are content-equal.
		/// </summary>
		public override bool Equals(MultipleHighscores other)
		{
			var isEqual = true;
			isEqual &= this.betterScores.IsContentEqual(other.betterScores);
			isEqual &= this.worseScores.IsContentEqual(other.worseScores);
			return isEqual;
		}
	}
}
