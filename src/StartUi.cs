/*
 * Builds the pre-race overlay on the track ramp: Init adds a floating rider card for the local
 * player (unless watching a replay) and for each opponent, and lays a track name and
 * remaining-laps label at each lap line, bending each label mesh to the track. SetBikesToFollow
 * must then pair cards with bikes by index, since Update reads each card's bike every frame. Once
 * the race clock runs, Animate flips each card's animator after a delay; Reset undoes that.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class StartUi : MonoBehaviour
{
  public Transform ridersNode;
  public StartUiRider riderTemplate;
  public TurboLabel trackNameLabel;
  public Vector3 riderUiOffset;
  public Vector2 lapLineLabelOffset;

  [SerializeField]
  private float animationDelay;

  private AvatarManager avatarManager;

  private const float trackLengthScale = 0.12f;
  private Camera bikeCamera;
  private bool isAnimationStarted;
  private Coroutine animateCoroutine;
  private List<StartUiRider> riders = new List<StartUiRider>();

  public void Init(Profile me, params OpponentDetails[] opponents)
  {
    Level level = GameSystem.instance.level;
    TrackMesh track = level.track;

    transform.SetParent(level.trackRamp.transform, false);

    if (!GameSystem.instance.settings.isWatchingReplay)
    {
      // Depth counts down: with two opponents the player gets 3 and the opponents 2 and 1, so
      // earlier cards draw higher.
      AddRider(me, opponents.Length + 1, false);
    }

    for (int i = 0; i < opponents.Length; i++)
    {
      AddRider(opponents[i].profile, opponents.Length - i, true);
    }

    riderTemplate.gameObject.SetActive(false);

    for (int i = 0; i < track.numLaps; i++)
    {
      TurboLabel label = null;
      Vector3 labelPos;

      // The first lap reuses the scene label, placed near the player's front wheel start position;
      // later laps clone it at each lap line.
      if (i == 0)
      {
        string trackName = GameSystem.instance.currentTrackDescriptor.name;
        if (GameSystem.instance.gameMode == GameSystem.GameMode.Editor)
        {
          trackName = GameSystem.instance.currentTrackDescriptor.nameKey;
        }
        string laps = Language.GetTranslatedText("GENERAL_LAPS", track.numLaps - i);
        Vector3 pointOnTrack = track.GetMiddlePointAt(level.GetBikeFrontWheelStartPosition(GameSystem.instance.playerBike).x + level.trackRamp.trackInfoLabelXOffset);
        Vector3 normal = track.GetPlaneAt(pointOnTrack.x).normal;
        labelPos = pointOnTrack + lapLineLabelOffset.y * normal;

        label = trackNameLabel;
        label.text = string.Format("{0}\n{1}", trackName, laps);
      }
      else
      {
        label = Instantiate(trackNameLabel);
        label.transform.SetParent(transform, false);
        label.name = "Lap" + (i + 1);
        label.text = Language.GetTranslatedText("GENERAL_TRACK_LAPS", track.numLaps - i);
        Vector3 linePosition = track.GetLapLinePosition(i, lapLineLabelOffset.x);
        Vector3 normal = track.GetPlaneAt(linePosition.x).normal;
        labelPos = linePosition + lapLineLabelOffset.y * normal;
      }

      NGUIMath.OverlayPosition(label.transform, labelPos, bikeCamera);

      // The text mesh must exist before it can be bent, and each TMP_SubMesh child carries its own
      // mesh, so each is bent too.
      label.ForceMeshUpdate();
      label.Initialize();
      AlignMeshWithTrack(label.mesh, label.transform, track);
      foreach (TMP_SubMesh subMesh in label.GetComponentsInChildren<TMP_SubMesh>())
      {
        AlignMeshWithTrack(subMesh.mesh, label.transform, track);
      }
    }
  }

  /// <summary>
  /// For each vertex, samples track height at the world x its local y maps to, x = position.x - y *
  /// scale.x, and sets local z to the height gap in local units less lapLineLabelOffset.y, so the
  /// flat text follows the track's height; normals and bounds are rebuilt after.
  /// </summary>
  private void AlignMeshWithTrack(Mesh mesh, Transform meshTransform, TrackMesh track)
  {
    mesh.Tessellate(1);
    Vector3[] vertices = mesh.vertices;
    for (int i = 0; i < vertices.Length; i++)
    {
      float x = meshTransform.position.x - (vertices[i].y * meshTransform.lossyScale.x);
      float height = track.GetInterpolatedHeightAt(x);
      float newYPos = (meshTransform.position.y - height) / meshTransform.lossyScale.y;
      Vector3 finalPos = new Vector3(vertices[i].x, vertices[i].y, newYPos - lapLineLabelOffset.y);
      vertices[i] = finalPos;
    }
    mesh.vertices = vertices;
    mesh.RecalculateNormals();
    mesh.RecalculateBounds();
  }

  /// <summary>
  /// The template is enabled only while cloning so the copy starts active; the panel refresh makes
  /// NGUI pick up the new widgets.
  /// </summary>
  public void AddRider(Profile profile, int depthPosition, bool isOpponent)
  {
    riderTemplate.gameObject.SetActive(true);
    StartUiRider rider = Instantiate(riderTemplate);
    rider.transform.SetParent(ridersNode, false);
    rider.Init(profile, depthPosition);
    riders.Add(rider);

    UIPanel panel = ridersNode.GetComponent<UIPanel>();
    panel.SetDirty();
    panel.Refresh();
    riderTemplate.gameObject.SetActive(false);
    // A card is a boss when it is an opponent and either a BossItem is the active menu item with
    // no leaderboard play running, or a boss replay is playing.
    if (isOpponent && (MainMenuItemList.activeMainMenuItem is BossItem && (!GameSystem.hasInstance || !GameSystem.instance.settings.isPlayingOnLeaderboard)) || (isOpponent && GameSystemSettings.isReplayingBoss))
    {
      rider.isBoss = true;
    }

    LoadAvatar(rider);
  }

  public void SetRiderProfile(Profile profile, int index)
  {
    StartUiRider rider = riders[index];
    // Index follows the order AddRider was called; the same profile object skips the avatar
    // reload.
    if (rider.profile == profile)
      return;

    rider.profile = profile;
    rider.riderName.text = profile.name;
    LoadAvatar(rider);
  }

  public void SetBikesToFollow(List<Bike> bikes)
  {
    for (int i = 0; i < riders.Count; i++)
    {
      riders[i].bike = bikes[i];
    }
  }

  private void LoadAvatar(StartUiRider rider)
  {
    if (rider.isBoss)
    {
      BossItem bossItem = MainMenuItemList.activeMainMenuItem as BossItem;
      if (bossItem != null)
        rider.avatar.mainTexture = bossItem.boss.card.picture;
      else
        rider.avatar.mainTexture = BossEncyclopedia.GetBossTextureById(BossEncyclopedia.replayingBossId);
    }
    else
    {
      // Reused while a download is in flight; Update drops it once isDownloading is false, and the
      // next request makes a new one.
      avatarManager = avatarManager ?? new AvatarManager();
      avatarManager.isRetryEnabled = false;
      avatarManager.GetAvatar(rider.profile, delegate (Avatar avatar)
      {
        AvatarManager.SetPicture(avatar.texture ?? AvatarManager.defaultAvatar, rider.avatar);
      });
    }
  }

  private void Awake()
  {
    bikeCamera = GameSystem.instance.bikeCamera.GetComponent<Camera>();
  }

  public bool isClickEnabled
  {
    set
    {
      for (int i = 0; i < riders.Count; ++i)
      {
        StartUiRider ui = riders[i];
        ui.isClickEnabled = value;
      }
    }
  }

  private void Update()
  {
    for (int i = 0; i < riders.Count; i++)
    {
      StartUiRider ui = riders[i];
      Vector3 bikePosition = ui.bike.riderPosition;
      NGUIMath.OverlayPosition(ui.transform, bikePosition + riderUiOffset, bikeCamera);


      // Starting the animation inside the rider loop means it starts only if at least one card
      // exists.
      if (LogicSystem.instance.isRaceClockRunning && !isAnimationStarted)
      {
        isAnimationStarted = true;
        animateCoroutine = StartCoroutine(Animate());
      }
    }

    if (avatarManager != null)
    {
      try
      {
        avatarManager.Poll();
      }
      catch (System.Exception)
      {
        // Ignore.
      }
      if (!avatarManager.isDownloading)
        avatarManager = null;
    }
  }

  private IEnumerator Animate()
  {
    yield return new WaitForSeconds(animationDelay);

    for (int i = 0; i < riders.Count; i++)
    {
      StartUiRider ui = riders[i];
      ui.animator.SetBool("Race Started", true);
      isAnimationStarted = true;
    }
  }

  /// <summary>
  /// Restores scale and clears the animator flag, then stops a pending Animate so it cannot set the
  /// flag again after the reset.
  /// </summary>
  public void Reset()
  {
    for (int i = 0; i < riders.Count; i++)
    {
      StartUiRider ui = riders[i];
      ui.transform.localScale = Vector3.one;
      ui.animator.SetBool("Race Started", false);
    }
    if (animateCoroutine != null)
      StopCoroutine(animateCoroutine);
    animateCoroutine = null;
    isAnimationStarted = false;
  }
}
