using UnityEngine;

/// <summary>
/// The race's state machine, stepped by GameSystem once per physics step (Tick):
/// a short countdown after the level is shown, then the race starts at the player's first input
/// (GameSystem starts it on the first touch) and the start gate opens. The race clock runs until
/// the player crosses the finish line; then the result is decided, the end animation plays and is
/// recorded, the end screen is shown, and once the recording is done the level is finished
/// (GameSystem.FinishRace closes the replay and sends the score) and the recorded run plays again.
/// It also counts crashes, airtime, flips and distance, and decides when a rocket may be fired.
/// </summary>
public class LogicSystem : MonoSingleton<LogicSystem>
{
	/// <summary>
	/// Seconds after the level is shown before the player can start the race.
	/// </summary>
	const float countdownDuration = 0.5f;

	/// <summary>
	/// Seconds between crossing the finish line and showing the end screen.
	/// </summary>
	const float endScreenDelay = 2f;

	/// <summary>
	/// The end animation is recorded for at most this long after the finish line.
	/// </summary>
	const float maxEndRecordingTime = 6f;

	/// <summary>
	/// Degrees short of a full turn that still count as a flip when landing.
	/// </summary>
	const float flipTolerance = 60f;

	public TrackRamp trackRamp { get; set; }

	/// <summary>
	/// Set once the level is set up and shown; the countdown runs from then on.
	/// </summary>
	public bool startedCountdown { get; set; }

	/// <summary>
	/// Seconds left before the race can be started; exactly 0 once it can.
	/// </summary>
	public float countdownTime { get; private set; }

	public bool isRaceClockRunning { get; private set; }

	/// <summary>
	/// The player's race time: seconds since the start, stopped at the finish line.
	/// </summary>
	public float raceClock { get; private set; }

	/// <summary>
	/// Seconds since the start, also after the finish; recorded frames and ghosts use it.
	/// </summary>
	public float replayTime { get; private set; }

	public bool hasCrossedFinishLine { get; private set; }

	/// <summary>
	/// True once the run after the finish line has been recorded and the race was wrapped up.
	/// </summary>
	public bool isLevelFinished { get; private set; }

	public float? playerTime { get; private set; }

	public Vector2 crashPosition { get; private set; }
	public int numCrashes { get; private set; }
	public float maxAirtime { get; private set; }

	/// <summary>
	/// How far the player got, from 0 at the start line to 1 at the finish line.
	/// </summary>
	public float furthestRaceDistance { get; private set; }

	/// <summary>
	/// The lap the player is on, from 1.
	/// </summary>
	public int currentLap { get; private set; }

	public bool didUseRocket { get; set; }
	public int rocketsUsed { get; set; }

	float timeSinceFinish;
	bool hasShownEndScreen;
	bool wasCrashed;
	bool wasAirborne;
	float lastBikeAngle;
	float airRotation;

	public int availableRockets
	{
		get { return MonoSingleton<VirtualItemList>.instance.rockets.amount; }
	}

	public bool canUseRocket
	{
		get
		{
			GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
			if (gameSystem == null || gameSystem.playerBike == null)
				return false;
			if (!Config.instance.enableRockets || gameSystem.gameMode == GameSystem.GameMode.Editor)
				return false;

			PlayerBike bike = gameSystem.playerBike;
			if (hasCrossedFinishLine || bike.hasCrashed || bike.isUsingRocket)
				return false;
			// Before the start a rocket also starts the race, but not during the countdown.
			if (!isRaceClockRunning && (!startedCountdown || countdownTime > 0f))
				return false;

			return availableRockets > 0;
		}
	}

	public bool isAllowedToRestart
	{
		get
		{
			GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
			return gameSystem != null && gameSystem.isLevelLoaded && !gameSystem.isWatchingReplay && gameSystem.playerBike != null;
		}
	}

	protected override void Init()
	{
		ResetSystem();
	}

	/// <summary>
	/// Back to the start of a race: clock stopped, gate closed, countdown full, counters cleared.
	/// </summary>
	public void ResetSystem()
	{
		isRaceClockRunning = false;
		raceClock = 0f;
		replayTime = 0f;
		countdownTime = countdownDuration;
		hasCrossedFinishLine = false;
		isLevelFinished = false;
		playerTime = null;

		crashPosition = Vector2.zero;
		numCrashes = 0;
		maxAirtime = 0f;
		furthestRaceDistance = 0f;
		currentLap = 1;
		didUseRocket = false;
		rocketsUsed = 0;

		timeSinceFinish = 0f;
		hasShownEndScreen = false;
		wasCrashed = false;
		wasAirborne = false;
		airRotation = 0f;

		if (trackRamp != null)
			trackRamp.CloseGate();
	}

	/// <summary>
	/// Starts the race: the gate opens and the clock runs.
	/// </summary>
	public void FinishCountdown()
	{
		if (isRaceClockRunning || hasCrossedFinishLine)
			return;

		countdownTime = 0f;
		isRaceClockRunning = true;

		if (trackRamp != null)
			trackRamp.OpenGate();

		GameSoundManager soundManager = MonoSingleton<GameSoundManager>.instance;
		soundManager.PlayOpenStartGate();
		soundManager.PlayStartHorn();

		GameSystem gameSystem = MonoSingleton<GameSystem>.weakInstance;
		if (gameSystem != null && gameSystem.playerBike != null && gameSystem.playerBike.soundController != null)
			gameSystem.playerBike.soundController.OnRaceStarted();
	}

	/// <summary>
	/// Ends the race where the player is, e.g. after a crash on a track where a crash ends it.
	/// </summary>
	public void ForceFinishRace()
	{
		if (hasCrossedFinishLine)
			return;

		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		if (!isRaceClockRunning)
			FinishCountdown();
		CrossFinishLine(gameSystem, gameSystem.playerBike);
	}

	/// <summary>
	/// Plays the race again from the start (watching the player's own recording); the result
	/// stays as it is.
	/// </summary>
	public void ReplayRaceReset()
	{
		replayTime = 0f;
		isRaceClockRunning = true;
	}

	public void Tick()
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		PlayerBike bike = gameSystem.playerBike;
		float dt = Time.fixedDeltaTime;

		if (!isRaceClockRunning)
		{
			if (!hasCrossedFinishLine)
				UpdateCountdown(gameSystem, bike, dt);
			return;
		}

		replayTime += dt;
		if (!hasCrossedFinishLine)
			raceClock += dt;

		if (isLevelFinished)
			return;

		if (bike != null)
		{
			UpdatePlayer(gameSystem, bike);
		}
		else if (gameSystem.isWatchingReplay && !hasCrossedFinishLine)
		{
			ReplayBike watched = gameSystem.bikeCamera.bike as ReplayBike;
			if (watched != null && replayTime >= watched.finishTime)
			{
				hasCrossedFinishLine = true;
				playerTime = watched.finishTime;
				gameSystem.CrossedFinishLine();
			}
		}

		if (hasCrossedFinishLine)
			UpdateEndOfRace(gameSystem, bike, dt);
	}

	void UpdateCountdown(GameSystem gameSystem, PlayerBike bike, float dt)
	{
		if (!startedCountdown || gameSystem.controls.status != Controls.Status.Enabled)
			return;

		countdownTime = Mathf.Max(0f, countdownTime - dt);
		if (countdownTime > 0f)
			return;

		if (bike == null)
		{
			// Nobody to wait for when only replays are shown.
			FinishCountdown();
			return;
		}

		// Keys and gamepad start the race with the first riding input; touches are handled by
		// GameSystem, which also turns on auto pedalling.
		Controls.InputController input = gameSystem.controls.state;
		if (input.throttle || input.up || input.down || input.left || input.right)
			FinishCountdown();
	}

	void UpdatePlayer(GameSystem gameSystem, PlayerBike bike)
	{
		TrackMesh track = gameSystem.level.track;

		if (bike.hasCrashed && !wasCrashed)
		{
			numCrashes++;
			crashPosition = bike.riderPosition;
			airRotation = 0f;
		}
		wasCrashed = bike.hasCrashed;

		if (!bike.hasCrashed)
		{
			maxAirtime = Mathf.Max(maxAirtime, (float)bike.bmxBike.bike.airborneForTime);
			if (!hasCrossedFinishLine)
				UpdateFlips(bike);
		}

		float x = GetPlayerX(bike);
		float start = track.startLapPosition.x;
		float finish = track.finishLinePosition;
		if (finish > start)
			furthestRaceDistance = Mathf.Max(furthestRaceDistance, Mathf.Clamp01((x - start) / (finish - start)));
		currentLap = track.GetLapNumberFromPosition(x);

		if (!hasCrossedFinishLine && x >= finish)
			CrossFinishLine(gameSystem, bike);
		else if (!hasCrossedFinishLine)
			CheckDebugFinish(gameSystem, bike);
	}

	/// <summary>
	/// DebugSettings.winAfterTime / loseAfterTime end the race after that many seconds with a
	/// time that beats every ghost, or loses to every ghost.
	/// </summary>
	void CheckDebugFinish(GameSystem gameSystem, PlayerBike bike)
	{
		DebugSettings debug = DebugSettings.instance;
		bool win = debug.winAfterTime > 0f && raceClock >= debug.winAfterTime;
		bool lose = !win && debug.loseAfterTime > 0f && raceClock >= debug.loseAfterTime;
		if (!win && !lose)
			return;

		float time = raceClock;
		for (int i = 0; i < gameSystem.replayBikes.Count; i++)
		{
			float ghostTime = gameSystem.replayBikes[i].finishTime;
			time = win ? Mathf.Min(time, ghostTime - 0.01f) : Mathf.Max(time, ghostTime + 1f);
		}
		raceClock = Mathf.Max(time, 0.01f);
		CrossFinishLine(gameSystem, bike);
	}

	static float GetPlayerX(PlayerBike bike)
	{
		if (bike.isRagdollEnabled)
			return Mathf.Max(bike.riderPosition.x, bike.bikeNode.ragdollBike.ragFrontWheel.position.x);
		return bike.frontWheel.pos.x;
	}

	/// <summary>
	/// Adds up the bike's turning while both wheels are off the ground; full turns are registered
	/// as backflips (nose up) or frontflips when it lands.
	/// </summary>
	void UpdateFlips(PlayerBike bike)
	{
		bool airborne = bike.bmxBike.bike.airborne;
		float angle = bike.bikeAngle;

		if (airborne)
		{
			if (wasAirborne)
				airRotation += Mathf.DeltaAngle(lastBikeAngle, angle);
			else
				airRotation = 0f;
		}
		else if (wasAirborne)
		{
			int backflips = Mathf.FloorToInt((airRotation + flipTolerance) / 360f);
			int frontflips = Mathf.FloorToInt((-airRotation + flipTolerance) / 360f);
			if (backflips > 0 || frontflips > 0)
				GameAchievements.RegisterStunts(Mathf.Max(0, backflips), Mathf.Max(0, frontflips));
			airRotation = 0f;
		}

		wasAirborne = airborne;
		lastBikeAngle = angle;
	}

	void CrossFinishLine(GameSystem gameSystem, PlayerBike bike)
	{
		hasCrossedFinishLine = true;
		playerTime = raceClock;
		timeSinceFinish = 0f;

		gameSystem.CrossedFinishLine();
		if (bike != null)
			bike.OnCrossedFinishLine();

		gameSystem.CheckIfPlayerWon(playerTime.Value);
		GameAchievements.AwardStunts(gameSystem.didPlayerWin);
	}

	void UpdateEndOfRace(GameSystem gameSystem, PlayerBike bike, float dt)
	{
		timeSinceFinish += dt;

		if (bike != null)
			bike.UpdateEndRace();

		if (!hasShownEndScreen && timeSinceFinish >= endScreenDelay)
		{
			hasShownEndScreen = true;
			if (gameSystem.gameMode != GameSystem.GameMode.Editor)
			{
				if (!gameSystem.isWatchingReplay)
				{
					gameSystem.CompleteMainMenuItem();
					GameSystem.SaveProgress();
				}
				gameSystem.ShowEndRaceMenus();
			}
		}

		bool isDoneRecording = bike == null
			|| bike.isDonePowersliding
			|| bike.isRagdollIdle
			|| timeSinceFinish >= maxEndRecordingTime;

		if (isDoneRecording && hasShownEndScreen && !gameSystem.isWaitingForEndScreenAnimations)
		{
			isLevelFinished = true;
			gameSystem.FinishRace();
			// The recorded run plays on behind the end screen; the editor keeps its recording for its own ghosts.
			if (gameSystem.gameMode != GameSystem.GameMode.Editor)
				gameSystem.ReplayRace();
		}
	}
}
