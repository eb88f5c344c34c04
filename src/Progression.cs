using UnityEngine;

public class Progression {
	public const long minLevel = 1L;
	/// <summary>
	/// The highest level possible during the game
	/// </summary>
	public const long maxLevel = 40L;

	// The max amount of experience required to reach next level is calculated the following formula:
	// levelConstantCoefficient + levelLinearCoefficient * currentLevel
	public const long levelConstantCoefficient = 1000L;
	public const long levelLinearCoefficient = 1325L;

	// The max amount of experience required to reach next paragon is calculated the following formula:
	// paragonConstantCoefficient + paragonLinearCoefficient * currentParagon
	public const long paragonConstantCoefficient = 60000L;
	public const long paragonLinearCoefficient = 400L;
	PlayerInformation playerInformation;

	public Progression() : this(new PlayerInformation()) { }

	public Progression(PlayerInformation playerInformation) {
		this.playerInformation = playerInformation;
	}

	/// <summary>
	/// The current level of the player.
	/// It's overall progression to increased score and deserved title
	/// </summary>
	public long level {
		get { return playerInformation.level; }
		set { playerInformation.level = value; }
	}

	/// <summary>
	/// The current paragon of the player.
	/// </summary>
	public long paragon { get; set; }

	/// <summary>
	/// The amount of experience the player has towards the next level
	/// </summary>
	public long experience {
		get { return playerInformation.experience; }
		set { playerInformation.experience = value; }
	}

	/// <summary>
	/// The amount of experience needed to proceed to player's next level
	/// </summary>
	public long experienceLeft { get { return maxExperience - experience; } }

	/// <summary>
	/// Percentage of the next level that's already gained through
	/// </summary>
	public float levelUpProgress { get { return (float) experience / (float) maxExperience; } }

	/// <summary>
	/// The amount of experience required for player to reach next level.
	/// Does not take player's paragon into account.
	/// </summary>
	public long maxExperience { get { return GetMaxExperienceForLevel(level); } }

	/// <summary>
	/// Is the player currently at highest possible level?
	/// </summary>
	public bool isMaxLevel { get { return level >= maxLevel; } }

	/// <summary>
	/// The amount of experience required for the given level
	/// </summary>
	public static long GetMaxExperienceForLevel(long level) {
		// The experience needed to finish a level grows linearly: level 1 needs 1000 + 1325 * 1 =
		// 2325, and level 2 needs 3650.
		long maxExperience = levelConstantCoefficient + levelLinearCoefficient * level;

		return maxExperience;
	}

	/// <summary>
	/// The amount of experience required for the given paragon
	/// </summary>
	public static long GetMaxExperienceForParagon(long paragon) {
		// Paragon 0 needs 60000, and each further paragon adds 400.
		long maxExperience = paragonConstantCoefficient + paragonLinearCoefficient * paragon;

		return maxExperience;
	}

	/// <summary>
	/// The amount of experience that the player needs to acquire to level up from current level to given level.
	/// Returns zero if current level or even bigger.
	/// </summary>
	public long CalculateExperienceLeftToLevel(int level) {
		// The requirement of the current level, minus the experience already earned, plus each
		// full level in between. From level 1 with 325 xp to level 3: 2325 - 325 + 3650 = 5650.
		if (this.level >= level) { return 0L; }

		long experienceRequired = levelConstantCoefficient + levelLinearCoefficient * this.level - experience;

		for (int index = (int) this.level + 1; index < level; index++) {
			experienceRequired += levelConstantCoefficient + levelLinearCoefficient * index;
		}

		return experienceRequired;
	}

	/// <summary>
	/// Adds experience to a player and checks if it would trigger a level up
	/// </summary>
	/// <param name="exp">The amount of experience to add</param>
	public ProgressionResult AddExperience(long exp, bool trackLevelUp) {
		ProgressionResult result = new ProgressionResult {
			oldLevel = level,
			oldParagon = paragon,
			oldExperience = experience,
			oldLevelProgress = levelUpProgress,
			totalExperience = exp
		};

		long expRemaining = exp;

		// One pass per level gained, so a large award can raise several levels in one call.
		while (expRemaining > 0L) {
			// At max level experience is set to zero, so levelUpProgress shows 0 there.
			if (isMaxLevel) {
				// Already at max level; the remaining experience is discarded
				expRemaining = 0L;
				experience = 0L;
			} else if (experienceLeft <= expRemaining) {
				// Ding! Level up!
				expRemaining -= experienceLeft;
				experience = 0L;
				level++;
				if (trackLevelUp) {
					// This is the level just reached, not the one completed; Adjust events exist
					// only for reaching levels 2 through 5.
					var COMPLETED_LEVEL = level;

					switch (COMPLETED_LEVEL) {
						case 2:
							AdjustSDK.level2.Track ();
							break;
						case 3:
							AdjustSDK.level3.Track ();
							break;
						case 4:
							AdjustSDK.level4.Track ();
							break;
						case 5:
							AdjustSDK.level5.Track ();
							break;
					}

					Analytics.instance.TrackLevelUp (level);
				}
			} else {
				// Just add the experience, no level up.
				experience += expRemaining;
				expRemaining = 0L;
			}
		}

		result.newLevel = level;
		result.newParagon = paragon;
		result.newExperience = experience;
		result.newLevelProgress = levelUpProgress;

		return result;
	}

	public class ProgressionResult {
		/// <summary>
		/// Level before race
		/// </summary>
		public long oldLevel;
		/// <summary>
		/// Level after race
		/// </summary>
		public long newLevel;
		/// <summary>
		/// Paragon before race
		/// </summary>
		public long oldParagon;
		/// <summary>
		/// Paragon after race
		/// </summary>
		public long newParagon;
		/// <summary>
		/// Experience before race
		/// </summary>
		public long oldExperience;
		/// <summary>
		/// Experience after race
		/// </summary>
		public long newExperience;
		/// <summary>
		/// How much total (before modifiers kicked in) exp the player got
		/// </summary>
		public long totalExperience;
		/// <summary>
		/// The percentage amount of progress (to next level) player had before the race; [0.0f - 1.0f]
		/// </summary>
		public float oldLevelProgress;
		/// <summary>
		/// The percentage amount of progress (to next level) player had after the race; [0.0f - 1.0f]
		/// </summary>
		public float newLevelProgress;

		public long levelsGained { get { return newLevel - oldLevel; } }

		public long paragonsGained { get { return newParagon - oldParagon; } }

		/// <summary>
		/// Merges this result with another progression result.
		/// Mainly used to merge challenge progression and award progression results.
		/// </summary>
		/// <param name="other">The other results to merge with this one</param>
		public void MergeWith(ProgressionResult other) {
			// The merge keeps the earliest old values and the latest new values, and adds the
			// awarded totals together.
			bool otherIsEarlier = other.oldLevel < oldLevel || (other.oldLevel == oldLevel && other.oldExperience < oldExperience);
			bool otherIsLater = other.newLevel > newLevel || (other.newLevel == newLevel && other.newExperience > newExperience);
			oldLevel = System.Math.Min(other.oldLevel, oldLevel);
			newLevel = System.Math.Max(other.newLevel, newLevel);
			oldParagon = System.Math.Min(other.oldParagon, oldParagon);
			newParagon = System.Math.Max(other.newParagon, newParagon);
			oldLevelProgress = otherIsEarlier ? other.oldLevelProgress : oldLevelProgress;
			newLevelProgress = otherIsLater ? other.newLevelProgress : newLevelProgress;
			oldExperience = otherIsEarlier ? other.oldExperience : oldExperience;
			newExperience = otherIsLater ? other.newExperience : newExperience;
			totalExperience += other.totalExperience;
		}
	}

	public class ChallengeProgressionResult : ProgressionResult {
		public bool won;
		public long expScore;
		public long expFinishBonus;
		public long expWinBonus;
		public double expMultiplier;

		/// <summary>
		/// totalExperience is not copied, so it starts at zero here.
		/// </summary>
		public ChallengeProgressionResult(ProgressionResult progressionResult) {
			oldLevel = progressionResult.oldLevel;
			newLevel = progressionResult.newLevel;
			oldParagon = progressionResult.oldParagon;
			newParagon = progressionResult.newParagon;
			oldExperience = progressionResult.oldExperience;
			newExperience = progressionResult.newExperience;
			oldLevelProgress = progressionResult.oldLevelProgress;
			newLevelProgress = progressionResult.newLevelProgress;
		}
	}
}
