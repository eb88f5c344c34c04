using UnityEngine;

/// <summary>
/// Main-menu entry for quickplay: a race on a completed career track against a downloaded human
/// replay of the chosen difficulty (QuickplayManager keeps them). It stays on the menu, and every
/// win pays the quickplay rewards of the player's division; the opponent's replay is dropped after
/// each race so the next one is new.
/// </summary>
public class QuickplayItem : MainMenuItem
{
	public enum Difficulty
	{
		Easy,
		Medium,
		Hard
	}

	public Difficulty desiredDifficulty { get; private set; }

	private Difficulty usedDifficulty;
	private TrackDescriptor track;
	private OpponentDetails opponent;

	public QuickplayItem(string id, params string[] requirements) : base(id)
	{
		requirementIds = requirements;
		title = Language.GetTranslatedText("MENU_MAIN_QUICKPLAYCARD_TITLE");
	}

	public override bool shouldNeverBeRemoved
	{
		get { return true; }
	}

	/// <summary>
	/// Picks the next opponent; with none cached for the difficulty the manager falls back to the
	/// player's own replay or the career ghost and says which difficulty that counts as.
	/// </summary>
	public void StartLevel(Difficulty difficulty)
	{
		desiredDifficulty = difficulty;
		MonoSingleton<QuickplayManager>.instance.GetNextOpponent(difficulty, out opponent, out track, out usedDifficulty);

		Divisions divisions = Divisions.instance;
		Division division = divisions.currentDivision ?? divisions.lastPlayedDivision;
		rewards = QuickplayRewards.Get(division.divisionIndex, usedDifficulty);

		TrackDescriptor raceTrack = track;
		OpponentDetails raceOpponent = opponent;
		TrackChecker.CheckTrack(raceTrack, delegate
		{
			OnPlay();
			GameSystem.StartLevel(GameSystem.GameMode.Quickplay, raceTrack, new GameSystemSettings(), raceOpponent);
		}, null);
	}

	/// <summary>
	/// Forgets the replay just raced, so it is not met again soon.
	/// </summary>
	public void RemoveCachedReplay()
	{
		if (track != null && opponent != null && opponent.profile != null)
		{
			MonoSingleton<QuickplayManager>.instance.RemoveCachedReplay(usedDifficulty, track.boardId.id, opponent.profile);
		}
	}

	public override MainMenuCard InstantiateCard()
	{
		QuickplayCard original = Resources.Load<QuickplayCard>("MainMenuCards/QuickplayCard");
		QuickplayCard quickplayCard = Object.Instantiate(original);
		quickplayCard.Setup(this);
		return quickplayCard;
	}
}
