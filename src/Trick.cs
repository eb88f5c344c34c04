using UnityEngine;

/// <summary>
/// An air trick the rider can do when the trick button is held in the air. The id selects the
/// trick animation (Animator "TrickIndex") and is stored in replays; name and score feed the
/// trick counters of the race.
/// </summary>
public class Trick
{
	/// <summary>
	/// Seconds a trick press waits for the bike to leave the ground.
	/// </summary>
	public static float startGracePeriod = 0.3f;

	/// <summary>
	/// Seconds the bike must have been in the air before a trick starts.
	/// </summary>
	public static double requiredAirtimeBefore = 0.15;

	static readonly Trick[] tricks = new Trick[]
	{
		new Trick(0, "superman", 300),
		new Trick(1, "nohander", 150),
		new Trick(2, "tabletop", 200),
		new Trick(3, "tailwhip", 250),
		new Trick(4, "barspin", 200),
		new Trick(5, "can_can", 150),
	};

	public readonly int trickId;
	public readonly string trickName;
	public readonly int trickScore;

	Trick(int trickId, string trickName, int trickScore)
	{
		this.trickId = trickId;
		this.trickName = trickName;
		this.trickScore = trickScore;
	}

	/// <summary>
	/// A random trick, or the one DebugSettings.trick names.
	/// </summary>
	public static Trick GetRandomTrick()
	{
		int debugTrick = DebugSettings.instance.trick;
		if (debugTrick >= 0 && debugTrick < tricks.Length)
			return tricks[debugTrick];

		return tricks[Random.Range(0, tricks.Length)];
	}
}
