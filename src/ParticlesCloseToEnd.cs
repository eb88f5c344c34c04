/*
 * Drives the finish-line particle effects for a track: optional "bangs" placed at fixed spacing
 * before the finish line, which fire as the player passes them, and win fireworks launched ahead
 * of the player after the finish. Create builds and positions everything from prefabs.
 * UpdateParticles is called repeatedly during a run, and ResetParticles clears its progress flags
 * for a new run. Bangs begin firing at the first one the player reaches while leading (or always
 * under a debug setting) and then keep firing. Because shouldPlayBangs is static, every instance
 * shares it and the latest Create decides it.
 */
#region

using UnityEngine;
using VirtualItems;

#endregion

public class ParticlesCloseToEnd : MonoBehaviour
{
    /// <summary>
    /// After Create with bangs enabled, this holds pairs ordered by increasing x, with pair k at
    /// indices 2k and 2k+1.
    /// </summary>
    [SerializeField] private ParticleSystem[] bangs;

    /// <summary>
    /// Once true, each later bang plays even if the player has lost the lead.
    /// </summary>
    private bool startedBangs;
    /// <summary>
    /// Index of the next bang pair to test. It advances whether or not that pair played.
    /// </summary>
    private int  currentBang;
    /// <summary>
    /// Set only when bangs are enabled, and only its Length is read. The actual x comes from each
    /// bang's transform.
    /// </summary>
    private float[] bangPositions;

    /// <summary>
    /// Two copies of the first bang pair, moved to the fireworks spot and restarted on each burst.
    /// </summary>
    private ParticleSystem[] fireworkBangs;
    private ParticleSystem[] fireworks;

    /// <summary>
    /// Makes the finish-time fireworks decision happen once per run.
    /// </summary>
    private bool didConsiderFireworks;

    /// <summary>
    /// Last seen particle count of fireworks[0]. Any change from it triggers the burst.
    /// </summary>
    private int  fireworksParticleCount;
    private bool shouldPlayFireworksEffects;

    private static bool shouldPlayBangs;

    public static ParticlesCloseToEnd Create(Track track)
    {
        GameObject prefab = GameResources.Load<GameObject>("Backgrounds/Track/Particles_CloseToEnd");
        GameObject o      = Instantiate(prefab);

        ParticlesCloseToEnd particlesCloseToEnd = o.GetComponent<ParticlesCloseToEnd>();

        // With finishLinePosition 500 and spacing 12, bangs sit at x 488, 476, 464 and 452. They
        // are stored reversed, so positions is [452, 464, 476, 488] and bangs[0..1] sit at 452.
        int    bangsCount     = 4;
        float  bangsDeltaSpan = 12;

        // NOTE: shouldPlayBangs only affects the particles close to the finish line, not the fireworks.
        shouldPlayBangs = DebugSettings.instance.alwaysPlayCloseToEndBangs || MainMenuItemList.activeMainMenuItem is BossItem;

        // UpdateParticles compares each bang's localPosition.x directly with the bike's x, which
        // relies on this root sitting at x 0.
        if (shouldPlayBangs)
        {
            // NOTE: Place root holder at origin to make it easier to measure offset.
            Vector3 bangsPosition = o.transform.localPosition;
            bangsPosition.x = 0;
            bangsPosition.y = 0;
            o.transform.localPosition = bangsPosition;

            // NOTE: Duplicate the Close To End particle bangs along the finish line.
            //       There are two particle systems per bang, so we need to duplicate both.
            ParticleSystem[] originals = particlesCloseToEnd.bangs;

            ParticleSystem[] instances = new ParticleSystem[2 * bangsCount];
            float[] positions = new float[bangsCount];

            for (int i = 0; i < bangsCount; i++)
            {
                int reverseIndex = bangsCount - i - 1;

                float positionX = track.finishLinePosition - ((i + 1) * bangsDeltaSpan);
                float positionY = track.GetInterpolatedHeightAt(positionX);

                positions[reverseIndex] = positionX;

                ParticleSystem bangsInstance0;
                ParticleSystem bangsInstance1;
                // The first pair reuses the prefab's own systems, and the others are cloned under
                // the root. Each is moved to the track height at its x, keeping its z.
                if (i == 0)
                {
                    bangsInstance0 = originals[0];
                    bangsInstance1 = originals[1];
                }
                else
                {
                    bangsInstance0 = Instantiate(originals[0].gameObject, o.transform).GetComponent<ParticleSystem>();
                    bangsInstance1 = Instantiate(originals[1].gameObject, o.transform).GetComponent<ParticleSystem>();
                }

                Vector3 offset0 = bangsInstance0.transform.localPosition;
                Vector3 offset1 = bangsInstance1.transform.localPosition;

                offset0.x = positionX;
                offset0.y = positionY;

                offset1.x = positionX;
                offset1.y = positionY;

                bangsInstance0.transform.localPosition = offset0;
                bangsInstance1.transform.localPosition = offset1;

                instances[2 * reverseIndex + 0] = bangsInstance0;
                instances[2 * reverseIndex + 1] = bangsInstance1;
            }

            particlesCloseToEnd.bangs         = instances;
            particlesCloseToEnd.bangPositions = positions;
        }

        // The clones need bangs to hold at least two entries. When bangs are enabled, they copy
        // the pair nearest the start.
        particlesCloseToEnd.fireworkBangs = new ParticleSystem[2];
        for (int i = 0; i < particlesCloseToEnd.fireworkBangs.Length; i++)
        {
            ParticleSystem firework = Instantiate(particlesCloseToEnd.bangs[i].gameObject, o.transform).GetComponent<ParticleSystem>();
            firework.name                            = "Firework Bang";
            particlesCloseToEnd.fireworkBangs[i]     = firework;
        }

        particlesCloseToEnd.bangs[0].Play();

        GameObject winPrefab = GameResources.Load<GameObject>("Backgrounds/Track/Particles_Win");
        particlesCloseToEnd.fireworks = new ParticleSystem[2];
        for (int i = 0; i < particlesCloseToEnd.fireworks.Length; i++)
        {
            // Each firework is parked at x -1000 until UpdateParticles moves it to the finish.
            GameObject      fw             = Instantiate(winPrefab);
            ParticleSystem  ps             = fw.GetComponent<ParticleSystem>();
            ps.transform.localPosition = new Vector3(-1000, 0, 0);

            if (i == 0)
            {
                ps.Play();
            }

            particlesCloseToEnd.fireworks[i]     = ps;
        }

        return particlesCloseToEnd;
    }

    /// <summary>
    /// Only the fireworks are stopped. Bang and firework-bang systems and all positions stay as
    /// they are.
    /// </summary>
    public void ResetParticles()
    {
        startedBangs  = false;
        currentBang   = 0;

        didConsiderFireworks   = false;
        fireworksParticleCount = 0;
        shouldPlayFireworksEffects = false;

        for (int i = 0; i < fireworks.Length; i++)
        {
            fireworks[i].Stop();
        }
    }

    public void UpdateParticles()
    {
        GameSystem   gameSystem   = MonoSingleton<GameSystem>.instance;
        LogicSystem  logicSystem  = MonoSingleton<LogicSystem>.instance;
        Bike         playerBike   = gameSystem.bikeCamera.bike;

        if (playerBike == null) return;

        // Only one pair is tested per call, so if several are passed in one frame they are handled
        // over later calls.
        if (shouldPlayBangs && currentBang < bangPositions.Length) // NOTE: Particles spawned close to the finish line.
        {
            int nextBangIndex = (currentBang * 2);
            float nextBangPosition = bangs[nextBangIndex].transform.localPosition.x;

            if (playerBike.bikePosition.x > nextBangPosition)
            {
                // If the player is behind here and none has started yet, this pair is skipped for
                // the rest of the run.
                if (startedBangs || isPlayerInLead || DebugSettings.instance.alwaysPlayCloseToEndBangs)
                {
                    bangs[nextBangIndex     ].Play();
                    bangs[nextBangIndex + 1 ].Play();
                    MonoSingleton<GameSoundManager>.instance.PlayFireworksBang();
                    startedBangs = true;
                }

                currentBang++;
            }
        }

        if (logicSystem.hasCrossedFinishLine || gameSystem.isWatchingReplay) // NOTE: Particles spawned when crossing the finish line.
        {
            // Waits until the bike is stopping, then decides once, whether or not fireworks are
            // launched.
            if (!didConsiderFireworks && playerBike.isStopping)
            {
                if (gameSystem.didPlayerWin || DebugSettings.instance.alwaysPlayCloseToEndBangs)
                {
                    // The launch point is predicted ahead of the bike. A riderVelocity.x of 20
                    // gives a half-speed of 10, times 1.4 is 14, so fireworks start 14 units past
                    // the bike's x.
                    float predictionTime = 1.4f;
                    float halfVelocityX = playerBike.riderVelocity.x / 2f;
                    float predictionOffset = halfVelocityX * predictionTime;
                    float beginX = playerBike.bikePosition.x + predictionOffset;
                    float beginY = gameSystem.level.track.GetInterpolatedHeightAt(beginX);

                    // Start fireworks
                    for (int i = 0; i < fireworks.Length; i++)
                    {
                        // The first firework stays at z 0 and the second goes to -driveAreaWidth,
                        // the far side of the drive area.
                        float beginZ = -gameSystem.level.track.driveAreaWidth;
                        beginZ *= i == 0 ? 0f : 1f;

                        fireworks[i].transform.localPosition = new Vector3(beginX, beginY, beginZ);
                        fireworks[i].Play();

                        shouldPlayFireworksEffects = true;
                    }

                    // Only x and y change, so the firework bangs keep the z they were cloned with.
                    for (int i = 0; i < fireworkBangs.Length; i++)
                    {
                        Vector3 fireworkOffset = fireworkBangs[i].transform.localPosition;
                        fireworkOffset.x = beginX;
                        fireworkOffset.y = beginY;

                        fireworkBangs[i].transform.localPosition = fireworkOffset;
                    }
                }

                didConsiderFireworks = true;
            }
        }

        // shouldPlayFireworksEffects is cleared below, so this burst of bangs and sounds happens
        // at most once per launch. Stop before Play restarts systems that are still running.
        if (shouldPlayFireworksEffects && fireworksParticleCount != fireworks[0].particleCount)
        {
            fireworksParticleCount = fireworks[0].particleCount;

            // Explode
            for (int i = 0; i < fireworkBangs.Length; i++)
            {
                fireworkBangs[i].Stop();
                fireworkBangs[i].Play();

            }

            // Sound
            MonoSingleton<GameSoundManager>.instance.PlayFireworksBang();
            MonoSingleton<GameSoundManager>.instance.PlayFireworksLaunch();
            MonoSingleton<GameSoundManager>.instance.PlayFireworksExplode(0.4f);

            shouldPlayFireworksEffects = false;
        }
    }

    /// <summary>
    /// Returns true when no other replay bike is further along in x, so ties and an empty list
    /// count as leading. The player's own bike is skipped by reference if it appears in the list.
    /// </summary>
    private bool isPlayerInLead
    {
        get
        {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;
            Bike playerBike = gameSystem.bikeCamera.bike;

            float playerPositionX = playerBike.bikePosition.x;
            for (int i = 0; i < gameSystem.replayBikes.Count; i++)
            {
                ReplayBike replayBike = gameSystem.replayBikes[i];
                if (replayBike != playerBike)
                {
                    if (replayBike.bikePosition.x > playerPositionX)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
