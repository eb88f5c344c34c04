using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The player's place on one board, as the getrankfromscore servlet reports it. rank is
	/// 0-based (0 is the best score); rank and numberOfScores are null when the board has no score
	/// for the player.
	/// </summary>
	public class BoardRank : IEquatable<BoardRank>
	{
		// Ranks up to this one are counted exactly by the server; lower ones are estimated.
		public const int PreciseRankLimit = 1000;

		public string boardId;
		public long? rank;
		public long? numberOfScores;
		public long? score;
		public long? secondaryScore;

		public BoardRank(string boardId)
		{
			this.boardId = boardId;
		}

		public static BoardRank FromDictionary(IDictionary<string, object> dict)
		{
			return new BoardRank(dict.GetRequiredValue<string>("boardId")) {
				rank = dict.GetValue<long>("rank"),
				numberOfScores = dict.GetValue<long>("numberOfScores"),
				score = dict.GetValue<long>("score"),
				secondaryScore = dict.GetValue<long>("secondaryScore"),
			};
		}

		/// <summary>
		/// 0 for the best score, towards 1 for the last one; null when the rank is unknown.
		/// </summary>
		public float? CalcNormalizedRank()
		{
			if (!rank.HasValue || !numberOfScores.HasValue)
				return null;
			return CalcNormalizedRank(rank.Value, numberOfScores.Value);
		}

		/// <summary>
		/// The share of scores ahead of the 0-based rank: rank 250 of 1000 gives 0.25.
		/// </summary>
		public static float CalcNormalizedRank(long rank, long numberOfScores)
		{
			if (numberOfScores <= 0)
				return 0f;
			return Mathf.Clamp01((float)rank / numberOfScores);
		}

		/// <summary>
		/// The "top N" percentage of the score without the % sign ("25" for rank 249 of 1000), or
		/// null when the rank is unknown. Below 1% the text is the prefix and "1" ("&lt;1").
		/// </summary>
		public string GetPercentString(string lessThanPrefix = "<")
		{
			if (!rank.HasValue || !numberOfScores.HasValue || numberOfScores.Value <= 0)
				return null;

			double percent = 100.0 * (rank.Value + 1) / numberOfScores.Value;
			if (percent < 1.0)
				return lessThanPrefix + "1";
			return System.Math.Min(100, (int)System.Math.Ceiling(percent)).ToString();
		}

		public bool Equals(BoardRank other)
		{
			return other != null
				&& boardId == other.boardId
				&& rank == other.rank
				&& numberOfScores == other.numberOfScores
				&& score == other.score
				&& secondaryScore == other.secondaryScore;
		}
	}
}
