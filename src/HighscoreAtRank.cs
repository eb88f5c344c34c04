/*
 * A highscore found at a rank on a board, together with the rank that was requested.
 */
using System.Collections.Generic;
using Drasania.Net;
using static Drasania.Net.Challenge;

public class HighscoreAtRank {
	public Drasania.Net.Challenge.User user;
	public long rank;
	public long score;
	public long numberOfScores;
	public string blobKey;
	
	public HighscoreAtRank() {
	}
	
	/// <summary>
	/// requestedRank is kept as the value times 100000, truncated, so 0.25 is stored as 25000 and
	/// reads back as 0.25. Only the encoded long goes into ToDictionary.
	/// </summary>
	private long requestedRankEncoded;
	private const double rankConversionNumber = 100000.0;
	
	[Drasania.Net.OM.Ignore]
	public float requestedRank {
		get {
			return (float)(requestedRankEncoded / rankConversionNumber);
		}
		set {
			requestedRankEncoded = (long)(value * rankConversionNumber);
		}
	}
	
	public float CalcNormalizedRank() {
		return BoardRank.CalcNormalizedRank(rank, numberOfScores);
	}
	
	public Dictionary<string, object> ToDictionary() {
		return new Dictionary<string, object> {
			{ "user", user.ToDictionary() },
			{ "rank", rank },
			{ "score", score },
			{ "numberOfScores", numberOfScores },
			{ "blobKey", blobKey },
			{ "requestedRankEncoded", requestedRankEncoded }
		};
	}
}
