/*
 * Places and draws an on-track tutorial sign for one TutorialTriggerItem. Create instantiates the
 * trigger object, and Init links item and sign both ways, shows the icon for the item's subtype,
 * positions the sign through UpdateTrigger and hides the sibling roots that subtype does not use.
 * For Down items, BuildDotLine adds a fading hold-area mesh and a border line that follows the
 * track; UpdateColors, ResetColors and CompleteTutorial tint them. The animator's "Active" bool
 * carries completion: CompleteTutorial clears it on success, Reset sets it again, and isCompleted
 * reads it.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;
using Drasania;

/// <summary>
/// Configured tutorial indicators (up, down, forward, backflip)
/// </summary>
public class TutorialIndicator : Trigger {
  [SerializeField] private GameObject upIcon;
  [SerializeField] private GameObject downIcon;
  [SerializeField] private GameObject pedalIcon;
  [SerializeField] private GameObject backflipIcon;
  [SerializeField] private ParticleSystem successParticle;
  [SerializeField] private GameObject baseRoot;
  [SerializeField] private GameObject topRoot;
  [SerializeField] private GameObject bigDotsRoot;
  [SerializeField] private UISprite topBackground;
  [SerializeField] private GameObject holdArea;
  [SerializeField] private Material holdAreaMaterial;
  [SerializeField] private Texture2D lineTexture;

  private MeshRenderer holdAreaMeshRenderer;
  private VectorLine holdAreaBorder;
  private const float downLandingHeightOffset = 8;
  private const float backflipHeightOffset = 6;
  private const float defaultHeightOffset = 0.1f;
  /// <summary>
  /// Multiplying Color.white by 0.4 scales alpha as well, giving (0.4, 0.4, 0.4, 0.4).
  /// </summary>
  public Color defaultColor = Color.white * 0.4f;
  public Color defaultBorderColor = Color.white;
  public Color satisfiedColor = new Color(0, 0.32941177f, 0.11764706f, 1);
  public Color satisfiedBorderColor = new Color(0.3647059f, 1, 1, 1);
  public Color failedColor = new Color(1, 0.07058824f, 0.043137256f, 1);
  public Color failedBorderColor = new Color(1, 0.07058824f, 0.043137256f, 1);
  private Animator indicatorAnimator;

  public static readonly float lookahead = 32;
  public static readonly float lookaheadEnd = 20;
  public static readonly float lookbehindEnd = 10;

  public TrackItems.TutorialTriggerItem tutorialItem {
    // Null when the base item is not a TutorialTriggerItem.
    get { return item as TrackItems.TutorialTriggerItem; }
  }

  void Start() {
    indicatorAnimator = GetComponent<Animator>();
  }

  public static TutorialIndicator Create(TrackItems.TutorialTriggerItem item, Level level) {
    GameObject go = InstantiateTrigger(item);
    TutorialIndicator ti = go.GetComponent<TutorialIndicator>();
    ti.Init(item, level);
    return ti;
  }

  private void Init(
  TrackItems.TutorialTriggerItem item,
  Level level) {
    this.item = item;
    item.trigger = this;
    // Branches are tested in order, and the first matching subtype sets its flag. DownLanding also
    // shows the down icon, and an item matching none of them leaves all four icons hidden.
    bool isUp = false, isDown = false, isForward = false, isBackflip = false;
    if (item is TrackItems.TutorialTriggerDown) {
      isDown = true;
    } else if (item is TrackItems.TutorialTriggerDownLanding) {
      isDown = true;
    } else if (item is TrackItems.TutorialTriggerForward) {
      isForward = true;
    } else if (item is TrackItems.TutorialTriggerUp) {
      isUp = true;
    } else if (item is TrackItems.TutorialTriggerBackflip) { isBackflip = true; }

    upIcon.SetActive(isUp);
    downIcon.SetActive(isDown);
    pedalIcon.SetActive(isForward);
    backflipIcon.SetActive(isBackflip);
    // Positioning runs before the sibling roots are hidden.
    UpdateTrigger(level);
    var par = baseRoot.transform.parent;
    // Each branch keeps one root active among baseRoot's siblings and deactivates the rest:
    // WhoopsEnd keeps the base, while Backflip and Down keep the top.
    if (item is TrackItems.TutorialTriggerDownWhoopsEnd) {
      for (int i = 0; i < par.childCount; i++) {
        var child = par.GetChild(i);
        if (child.gameObject != baseRoot) {
          child.gameObject.SetActive(false);
        }
      }
    } else if (item is TrackItems.TutorialTriggerBackflip) {
      for (int i = 0; i < par.childCount; i++) {
        var child = par.GetChild(i);
        if (child.gameObject != topRoot) {
          child.gameObject.SetActive(false);
        }
      }
      topBackground.color = new Color32(178, 255, 141, 255);
    } else if (item is TrackItems.TutorialTriggerDown) {
      for (int i = 0; i < par.childCount; i++) {
        var child = par.GetChild(i);
        if (child.gameObject != topRoot) {
          child.gameObject.SetActive(false);
        }
      }

      if (item is TrackItems.TutorialTriggerDownLanding) {
        topBackground.color = Color.green;
      }
    }
  }

  public void BuildDotLine(Level level) {
    float lineInterval = 4f;
    float baseLineInterval = 3;
    float lineOffset = 0.15f;
    Vector3 pos = this.transform.position;
    // Track indices are offset by startExtent and scaled into world X.
    float endX = (level.track.startExtent + item.end) * level.track.scale.x;
    float heightStart = level.track.GetInterpolatedHeightAt(transform.position.x);

    List<Vector3> lines = new List<Vector3> { new Vector3(pos.x, topRoot.transform.position.y, pos.z) };
    if (item is TrackItems.TutorialTriggerDown) {
      // Start extra lines
      for (float y = heightStart + lineInterval; y < pos.y + baseLineInterval; y += baseLineInterval) {
        Vector3 extraLine = new Vector3(pos.x, y, pos.z);
        lines.Insert(0, extraLine);
      }
      lines.Add(new Vector3(this.transform.position.x, heightStart, this.transform.position.z));
    }

    int numberOfLines = 0;
    // One point every 3 units, from 4 units past the sign up to endX, placed 0.15 above the track.
    // numberOfLines counts them and sizes the mesh below.
    for (float x = pos.x + lineInterval; x < endX; x += baseLineInterval) {
      float y = level.track.GetInterpolatedHeightAt(x) + lineOffset;
      Vector3 middle = new Vector3(x, y, pos.z);
      numberOfLines++;
      lines.Add(middle);
    }

    if (item is TrackItems.TutorialTriggerDown) {
      holdAreaMeshRenderer = holdArea.AddComponent<MeshRenderer>();
      var holdAreaMesh = holdArea.AddComponent<MeshFilter>();
      var mesh = new Mesh();
      holdAreaMeshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      holdAreaMeshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
      holdAreaMeshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
      holdAreaMeshRenderer.receiveShadows = false;
      holdAreaMeshRenderer.sharedMaterial = holdAreaMaterial;
      holdAreaMesh.mesh = mesh;
      // The vertices below are computed in world coordinates, so the hold area is moved to the
      // world origin, detached and given unit scale before the mesh is filled. It is then
      // reattached with its world placement kept.
      holdArea.transform.position = Vector3.zero;
      holdArea.transform.localRotation = Quaternion.identity;
      holdArea.transform.SetParent(null);
      holdArea.transform.localScale = Vector3.one;
      var verts = new List<Vector3>();
      var indices = new List<int>();
      var colors = new List<Color>();

      Color greenColor = new Color(1, 1, 1, 1) * 0.75f;
      Color transparentColor = new Color(1, 1, 1, 0);
      // Each column has two vertices, one on the track and one 12 units above. The bottom alpha
      // falls from 1 - 1/n to 0, and the top is transparent; with n = 4 the bottom alphas are
      // 0.75, 0.5, 0.25 and 0. Columns start at the sign itself, not 4 units past it like the dot
      // points.
      for (int i = 0; i < numberOfLines; i++) {
        var x = pos.x + (i) * baseLineInterval;
        var y = level.track.GetInterpolatedHeightAt(x);
        verts.Add(new Vector3(x, y, pos.z));
        verts.Add(new Vector3(x, y + 12, pos.z));

        float progress = (i + 1f) / (float)numberOfLines;
        float alpha = (1 - progress);
        Color c = new Color(greenColor.r, greenColor.g, greenColor.b, alpha);
        colors.Add(c);
        colors.Add(transparentColor);
      }

      // Two triangles per pair of neighbouring columns give n - 1 quads; fewer than two columns
      // yield no triangles.
      for (int i = 0; i < verts.Count - 3; i += 2) {
        indices.Add(i);
        indices.Add(i + 1);
        indices.Add(i + 2);
        indices.Add(i + 1);
        indices.Add(i + 2);
        indices.Add(i + 3);
      }

      mesh.vertices = verts.ToArray();
      mesh.triangles = indices.ToArray();
      mesh.colors = colors.ToArray();
      holdArea.transform.SetParent(transform, true);

      // The border is drawn through the collected points at width 8, and Vectrosity redraws it
      // automatically in 3D.
      holdAreaBorder = new VectorLine("HoldAreaBorder", lines, lineTexture, 8, LineType.Continuous);
      holdAreaBorder.material = GameResources.LoadMaterial("Materials/TutorialLine");
      holdAreaBorder.color = defaultBorderColor;
      holdAreaBorder.Draw3DAuto();
    }
  }

  private void ResetColors() {
    if (holdAreaBorder != null) {
      holdAreaBorder.color = defaultBorderColor;
    }
    if (holdAreaMeshRenderer != null) {
      // Renderer.material gives a per-renderer copy, so the shared holdAreaMaterial asset stays
      // unchanged.
      holdAreaMeshRenderer.material.SetColor("_TintColor", defaultColor);
    }
  }

  public void UpdateColors(bool isSatisfied) {
    if (holdAreaBorder != null) {
      holdAreaBorder.color = isSatisfied ? satisfiedBorderColor : failedBorderColor;
    }
    if (holdAreaMeshRenderer != null) {
      holdAreaMeshRenderer.material.SetColor("_TintColor", isSatisfied ? satisfiedColor : failedColor);
    }
  }

  public void CompleteTutorial(bool succeeded) {
    // WhoopsEnd items ignore completion entirely.
    if (item is TrackItems.TutorialTriggerDownWhoopsEnd) {
      return;
    }

    if (item is TrackItems.TutorialTriggerDown) {
      UpdateColors(succeeded);
    }

    if (succeeded) {
      successParticle.Play();
      MonoSingleton<GameSoundManager>.instance.PlayTutorialSignCompleted();
      // Clearing "Active" is what makes isCompleted true; a failure leaves it set.
      indicatorAnimator.SetBool("Active", false);
    } else {
      MonoSingleton<GameSoundManager>.instance.PlayTutorialSignFailed();
    }
  }

  public bool isCompleted {
    get { return !indicatorAnimator.GetBool("Active"); }
  }

  public void Reset() {
    // The animator step is skipped until the animator exists and is initialized; the item is reset
    // and the Down colors restored either way.
    if (indicatorAnimator != null && indicatorAnimator.isInitialized) {
      indicatorAnimator.SetBool("Active", true);
      indicatorAnimator.Play("In");
    }

    item.Reset();
    if (item is TrackItems.TutorialTriggerDown) {
      ResetColors();
    }
  }

  public override void UpdateTrigger(Level level) {
    // Forward signs sit 7 units earlier. For example, index 100 and startExtent 20 give 113 for
    // Forward and 120 otherwise.
    int offset = (item is TrackItems.TutorialTriggerForward) ? -7 : 0;
    int xPos = item.index + level.track.startExtent + offset;

    SetPositionAndRotation(level, xPos);
  }

  public void SetPositionAndRotation(Level level, int xPos) {
    Vector2 normal = level.track.CalculatePlaneWithRampAt(xPos, level.trackRamp).normal;
    Vector3 middlePoint = level.track.GetMiddlePointAt(xPos);
    middlePoint.y = level.track.GetHeightWithRampAt(xPos, level.trackRamp);

    // DownLanding raises the sign 8 units and moves baseRoot down by the same amount; Backflip
    // raises it 6, and all others 0.1.
    if (item is TrackItems.TutorialTriggerDownLanding) {
      middlePoint.y += downLandingHeightOffset;
      baseRoot.transform.Translate(Vector3.down * downLandingHeightOffset);
    } else if (item is TrackItems.TutorialTriggerBackflip) {
      middlePoint.y += backflipHeightOffset;
    } else {
      middlePoint.y += defaultHeightOffset;
    }

    transform.position = middlePoint;
    // Rotates baseRoot so its up axis follows the track normal at xPos.
    baseRoot.transform.Rotate(Quaternion.FromToRotation(Vector3.up, new Vector3(normal.x, normal.y)).eulerAngles);
  }
}
