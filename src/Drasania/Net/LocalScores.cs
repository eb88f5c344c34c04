/*
 * Keeps one local best score per key, which is the first board id, along with an optional replay
 * blob file on disk. It saves and loads the set as JSON through a string-keyed dictionary.
 * AddScore decides whether an incoming result beats the stored one: a lower score wins and the
 * secondary score breaks ties. It then moves, keeps or deletes blob files to match. AddScore and
 * RemoveScore set isDirty when they change the map, and Save clears it. Load rebuilds the set with
 * Score.FromDict and skips entries that are not uploaded and whose blob file has gone missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
	public class LocalScores : IEnumerable<LocalScores.Score>
	{
		private IDictionary<string, Score> scores = new Dictionary<string, Score>();
		/// <summary>
		/// Set by AddScore and RemoveScore when the map changes and cleared by Save. Add does not
		/// set it, so a freshly loaded set starts clean.
		/// </summary>
		public bool isDirty { get; private set; }

		/// <summary>
		/// Returns the stored Score when the new result replaces the old one, else null. boardIds
		/// must hold at least one entry, since its first id becomes the key. Example: stored 500
		/// with secondary 3; a new 500 with no secondary counts as 0 &lt; 3 and wins, while a new
		/// 510 loses and has its blob file deleted.
		/// </summary>
		public Score AddScore(IList<string> boardIds, IList<string> boardNames, RankedBoards rankedBoards, string blobFilePath, long score, long? secondaryScore = null, IList<string> playedUserIds = null, Dictionary<string, string> properties = null)
		{
			var updateScore = false;
			Score oldScore;
			var scoreId = boardIds[0];

			if (scores.ContainsKey(scoreId))
			{
				oldScore = scores[scoreId];
				// A repeat of the stored blob path returns early, because falling through to the
				// losing branch would delete the file the stored score still points to.
				if (blobFilePath != null && blobFilePath == oldScore.blobFilePath)
				{
					return null;
				}

				// Lower is better: a strictly lower score wins, and on a tie a lower secondary
				// score wins, with null treated as 0. A result equal on both counts keeps the old
				// score.
				if (score < oldScore.score || (score == oldScore.score && (secondaryScore ?? 0) < (oldScore.secondaryScore ?? 0)))
				{
					updateScore = true;
				}
			}
			else
			{
				oldScore = null;
				updateScore = true;
			}

			var newScore = new Score(scoreId, boardIds, boardNames, rankedBoards, score, secondaryScore, playedUserIds, blobFilePath, properties);

			if (updateScore)
			{
				scores[scoreId] = newScore;
				// Moves the replay into the user replays folder under a new name and repoints
				// newScore.blobFilePath at it.
				if (newScore.blobFilePath != null)
				{
					newScore.PersistBlobFile();
				}

				// The displaced score is no longer in the map, so it is marked uploaded and its
				// replay file is removed.
				if (oldScore != null && oldScore.blobFilePath != null)
				{
					oldScore.uploaded = true;
					oldScore.DeleteBlobFile();
				}

				isDirty = true;
				return newScore;
			}
			else
			{
				// A losing result's replay is deleted so it does not linger on disk.
				if (newScore.blobFilePath != null)
				{
					newScore.DeleteBlobFile();
				}

				return null;
			}
		}

		/// <summary>
		/// Adds a result with no blob file and marks it uploaded if it was kept. Returns null when
		/// the stored score is as good or better.
		/// </summary>
		public Score AddScore(IList<string> boardIds, IList<string> boardNames, RankedBoards rankedBoards, Highscore highscore)
		{
			var score = AddScore(boardIds, boardNames, rankedBoards, null, highscore.score, highscore.secondaryScore, null);
			if (score != null)
			{
				score.uploaded = true;
			}

			return score;
		}

		/// <summary>
		/// Runs each of other's scores through AddScore, so the better result per key survives.
		/// Other's blob files are moved into the replays folder when they win and deleted when they
		/// lose. Other's own map is not changed.
		/// </summary>
		public void Merge(LocalScores other)
		{
			foreach (var otherScore in other.scores.Values)
			{
				AddScore(otherScore.boardIds, otherScore.boardNames, otherScore.rankedBoards, otherScore.blobFilePath, otherScore.score, otherScore.secondaryScore, otherScore.playedUserIds);
			}
		}

		public Score GetScore(string scoreId)
		{
			return scores.ContainsKey(scoreId) ? scores[scoreId] : null;
		}

		/// <summary>
		/// Tries the direct key first, since a score's key is its first board id, then scans every
		/// score's boardIds. Example: for a score keyed "a" with boardIds ["a","b"], FindScore("b")
		/// misses the key lookup and is found by the scan. Returns the first match in dictionary
		/// order, or null.
		/// </summary>
		public Score FindScore(string boardId)
		{
			var score = GetScore(boardId);
			if (score != null)
			{
				for (int i = 0; i < score.boardIds.Count; ++i)
				{
					if (score.boardIds[i] == boardId)
					{
						return score;
					}
				}
			}

			foreach (var iScore in scores.Values)
			{
				for (int i = 0; i < iScore.boardIds.Count; ++i)
				{
					if (iScore.boardIds[i] == boardId)
					{
						return iScore;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Deletes the blob file before removing, even when the score is not in the map. The
		/// key-value Remove only succeeds when the entry stored under score.id is this same Score
		/// object, so a different Score with the same id is left in place.
		/// </summary>
		public bool RemoveScore(Score score)
		{
			if (score.blobFilePath != null)
			{
				score.DeleteBlobFile();
			}

			var removed = scores.Remove(new KeyValuePair<string, LocalScores.Score>(score.id, score));
			if (removed)
			{
				this.isDirty = true;
			}

			return removed;
		}

		#region IEnumerable implementation
		public IEnumerator<Score> GetEnumerator()
		{
			return scores.Values.GetEnumerator();
		}
		#endregion

		#region IEnumerable implementation
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion

		public int Count
		{
			get { return scores.Count; }
		}

		/// <summary>
		/// Writes a JSON object mapping each id to its ToDict form, then clears isDirty.
		/// </summary>
		public void Save(Stream stream)
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();

			foreach (var score in scores.Values)
			{
				dict[score.id] = score.ToDict();
			}

			JSON.SaveToStream(stream, dict);
			this.isDirty = false;
		}

		/// <summary>
		/// Any failure while reading or parsing is logged with the raw text and yields an empty set
		/// rather than an exception. Entries for which FromDict returns null are dropped with a
		/// warning.
		/// </summary>
		public static LocalScores Load(Stream stream)
		{
			string str = null;

			try
			{
				var reader = new StreamReader(stream);
				str = reader.ReadToEnd();
				var dict = JSON.DeserializeString(str);

				var localScores = new LocalScores();
				foreach (var kvp in dict)
				{
					Score value = LocalScores.Score.FromDict((Dictionary<string, object>) kvp.Value);
					if (value != null)
					{
						localScores.Add(value);
					}
					else
					{
						UnityEngine.Debug.LogWarning("Score is missing blob, removing score");
					}
				}
				return localScores;
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogError("Could not load LocalScores:\n" + str + "\nException: " + e);
				return new LocalScores();
			}
		}

		/// <summary>
		/// Inserts or overwrites by id without comparing scores, touching blob files or setting
		/// isDirty.
		/// </summary>
		public void Add(Score score)
		{
			scores[score.id] = score;
		}

		/// <summary>
		/// One stored result: board ids and names, ranking options, primary and secondary score,
		/// player ids, an optional replay file path, a uuid and an uploaded flag.
		/// </summary>
		public class Score : IComparable<Score>, IComparable<Highscore>
		{
			public string id { get; private set; }
			public IList<string> boardIds { get; private set; }
			public IList<string> boardNames { get; private set; }
			public RankedBoards rankedBoards { get; private set; }
			public long score { get; private set; }
			public long? secondaryScore { get; private set; }
			/// <summary>
			/// Not written by ToDict or read by FromDict, so it does not survive Save and Load.
			/// </summary>
			public IList<string> passedUserIds { get; internal set; }
			public IList<string> playedUserIds { get; private set; }
			public string blobFilePath { get; private set; }
			public string uuid { get; private set; }
			public bool uploaded { get; set; }
			public Dictionary<string, string> properties;

			private Score() // For fromDict
			{ }

			public Score(string id, IList<string> boardIds, IList<string> boardNames, RankedBoards rankedBoards, long score, long? secondaryScore, IList<string> playedUserIds, string blobFilePath, Dictionary<string, string> properties)
			{
				this.id = id;
				this.boardIds = boardIds;
				this.boardNames = boardNames;
				this.rankedBoards = rankedBoards;
				this.score = score;
				this.secondaryScore = secondaryScore;
				this.playedUserIds = playedUserIds;
				this.blobFilePath = blobFilePath;
				this.properties = properties;
				// Each Score built here gets a fresh uuid, which ToDict writes out.
				this.uuid = UUID.Generate();
			}

			public Score(string id, IList<string> boardIds, IList<string> boardNames, Highscore score)
			{
				this.id = id;
				this.boardIds = boardIds;
				this.boardNames = boardNames;
				this.rankedBoards = new RankedBoards(false);
				this.score = score.score;
				this.secondaryScore = score.secondaryScore;
				this.playedUserIds = null;
			}

			/// <summary>
			/// secondaryScore, playedUserIds and blobFilePath are only written when non-null, and
			/// FromDict reads them back as optional with null defaults. rankedBoards is split into
			/// the rankBoards flag and the rankedBoards map.
			/// </summary>
			public Dictionary<string, object> ToDict()
			{
				var dict = new Dictionary<string, object>();
				dict["scoreId"] = this.id;
				dict["boardIds"] = this.boardIds;
				dict["boardNames"] = this.boardNames;
				dict["rankBoards"] = this.rankedBoards.rankAllBoards;
				dict["rankedBoards"] = this.rankedBoards.rankedBoards;
				dict["score"] = this.score;
				if (secondaryScore != null)
				{
					dict["secondaryScore"] = this.secondaryScore.Value;
				}
				if (playedUserIds != null)
				{
					dict["playedUserIds"] = this.playedUserIds;
				}
				if (blobFilePath != null)
				{
					dict["blobFilePath"] = this.blobFilePath;
				}
				dict["UUID"] = this.uuid.ToString();
				dict["uploaded"] = uploaded;
				dict["properties"] = properties;
				return dict;
			}

			/// <summary>
			/// Rebuilds a Score from a ToDict dictionary, copying JSON lists into
			/// List&lt;string&gt;. Returns null when the score is not uploaded and its blob file no
			/// longer exists, which Load treats as an entry to drop.
			/// </summary>
			public static Score FromDict(Dictionary<string, object> dict)
			{
				Score score = new Score();
				score.id = dict.GetRequiredValue<string>("scoreId");
				score.boardIds = new List<string>(dict.GetRequiredValue<IList<object>>("boardIds").Cast<string>());
				score.boardNames = new List<string>(dict.GetRequiredValue<IList<object>>("boardNames").Cast<string>());
				var rankBoards = dict.GetValue<bool>("rankBoards", false);
				var rankedBoards = dict.GetValue<Dictionary<string, object>>("rankedBoards");
				score.rankedBoards = new RankedBoards(rankBoards, rankedBoards);
				score.score = dict.GetRequiredValue<long>("score");
				score.secondaryScore = dict.GetValue<long>("secondaryScore", null);
				var playedUserIds = dict.GetValue<IList<object>>("playedUserIds", null);
				score.playedUserIds = playedUserIds != null ? new List<string>(playedUserIds.Cast<string>()) : null;
				score.blobFilePath = dict.GetValue<string>("blobFilePath", null);
				score.uuid = (string) dict.GetRequiredValue<string>("UUID");
				score.uploaded = dict.GetRequiredValue<bool>("uploaded");
				if (!score.uploaded && score.blobFilePath != null && !File.Exists(score.blobFilePath))
				{
					// Blob must have been deleted. Not sure why.
					return null;
				}
				var dictProperties = dict.GetValue<Dictionary<string, object>>("properties", null);
				score.properties = dictProperties != null ? dictProperties.ToDictionary(item => item.Key, item => (string) item.Value) : null;
				return score;
			}

			/// <summary>
			/// Failures are logged as warnings and not rethrown, and blobFilePath keeps its value
			/// afterwards.
			/// </summary>
			public void DeleteBlobFile()
			{
				try
				{
					File.Delete(this.blobFilePath);
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogWarning("Could not delete blob file due to: " + ex);
				}
			}

			/// <summary>
			/// Moves the blob into Paths.UserReplaysPath as id#score#timestamp.replay, with invalid
			/// characters removed. For id "lvl1" and score 4200, the name starts "lvl1#4200#". A
			/// missing source or an existing target is only logged, and the move is still
			/// attempted. If the move throws, blobFilePath keeps the old path.
			/// </summary>
			public void PersistBlobFile()
			{
				var blobFileTimestamp = UUID.Timestamp();
				var newBlobFilePath = Path.Combine(Paths.UserReplaysPath, Paths.RemoveInvalidCharacters(this.id + "#" + this.score + "#" + blobFileTimestamp + ".replay"));
				try
				{
					Directory.CreateDirectory(Paths.UserReplaysPath);
					if (!File.Exists(blobFilePath))
					{
						UnityEngine.Debug.LogWarning("Trying to persist blob file that doesn't exist: " + blobFilePath + " (" + score + ", " + id + ", " + uploaded + ")");
					}
					if (File.Exists(newBlobFilePath))
					{
						UnityEngine.Debug.LogWarning("Trying to persist blob file over an already existing file: " + newBlobFilePath);
					}

					File.Move(blobFilePath, newBlobFilePath);
					if (File.Exists(blobFilePath))
					{
						UnityEngine.Debug.LogWarning("Persisted blob, but the old file still exists. Was it in use?: " + blobFilePath);
					}

					this.blobFilePath = newBlobFilePath;
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogError("Could not persist blob file due to: " + ex);
				}
			}

			/// <summary>
			/// Returns null when there is no path or the file cannot be read.
			/// </summary>
			public byte[] GetBlobData()
			{
				byte[] blobData = null;
				if (!string.IsNullOrEmpty(this.blobFilePath))
				{
					try
					{
						blobData = File.ReadAllBytes(this.blobFilePath);
					}
					catch (Exception ex)
					{
						blobData = null;
						UnityEngine.Debug.LogError("Could not load blob data due to: " + ex);
					}
				}

				return blobData;
			}

			/// <summary>
			/// Negative when this score is numerically lower, which AddScore treats as the better
			/// result. Example: (100, null) against (100, 5) compares 0 with 5 and returns a
			/// negative value.
			/// </summary>
			public int CompareTo(Score otherHighscore)
			{
				var diff = score.CompareTo(otherHighscore.score);
				if (diff == 0)
				{
					diff = (secondaryScore ?? 0).CompareTo(otherHighscore.secondaryScore ?? 0);
				}
				return diff;
			}

			public int CompareTo(Highscore otherHighscore)
			{
				var diff = score.CompareTo(otherHighscore.score);
				if (diff == 0)
				{
					diff = (secondaryScore ?? 0).CompareTo(otherHighscore.secondaryScore ?? 0);
				}
				return diff;
			}
		}
	}
}
