/*
 * Points at an off-screen replay bike: Set projects its rider into UI units, pulls that point back
 * onto a band inset from the screen edges, and, when the bike is well past the band and far enough
 * away, places a rotated arrow and a digit readout of the distance there. Start must run first,
 * caching the digit sprites' positions and building margins of 60 plus any device-specific
 * margins.
 */
using UnityEngine;

public class OpponentArrow : MonoBehaviour
{
  [SerializeField]
  private UIRoot uiRoot;

  [SerializeField]
  private GameObject arrow;

  [SerializeField]
  private GameObject distance;

  [SerializeField]
  private UISprite d0;

  [SerializeField]
  private UISprite d1;

  [SerializeField]
  private UISprite d2;

  [SerializeField]
  private UISprite d3;

  [SerializeField]
  private UISprite dM;

  private Vector2 d0Pos;

  private Vector2 d1Pos;

  private Vector2 d2Pos;

  private Vector2 d3Pos;

  private Vector2 dMPos;

  private Camera hudCamera;

  private Vector2 p1;

  private Vector2 p2;

  /// <summary>
  /// Starts at 0, which a visible readout never shows since visibility needs more than 5, so the
  /// first visible call always paints the digits.
  /// </summary>
  private int lastDistance;

  private const float magicScale = 5;

  private float marginLeft;

  private float marginRight;

  private float marginTop;

  private float marginBottom;

  private static readonly string[] cachedDigits = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

  void Start()
  {
    hudCamera = uiRoot.gameObject.GetComponentInChildren<Camera>();

    d0Pos = d0.cachedTransform.localPosition;
    d1Pos = d1.cachedTransform.localPosition;
    d2Pos = d2.cachedTransform.localPosition;
    d3Pos = d3.cachedTransform.localPosition;
    dMPos = dM.cachedTransform.localPosition;

    marginLeft = 60;
    marginRight = 60;
    marginTop = 60;
    marginBottom = 60;

    if (DeviceSpecificMargin.margins.exist)
    {
      marginLeft += DeviceSpecificMargin.margins.left;
      marginRight += DeviceSpecificMargin.margins.right;
      marginTop += DeviceSpecificMargin.margins.top;
      marginBottom += DeviceSpecificMargin.margins.bottom;
    }
  }

  public void Set(ReplayBike bike, PlayerBike player)
  {
    // Aspect ratio, not a width; times the UI height below it gives the width in UI units, e.g.
    // 1920x1080 with manualHeight 720 gives 1280.
    float screenWidth = Screen.width / (float)Screen.height;
    float screenHeight = uiRoot.manualHeight;
    Vector2 bikeScreenPosition = Camera.main.WorldToScreenPoint(bike.bikeNode.riderObject.transform.position);
    Vector2 bikeViewport = bikeScreenPosition / Screen.height * screenHeight;
    Vector2 screenSize = new Vector2(screenWidth * screenHeight, screenHeight);
    Vector2 screenCenter = screenSize / 2;
    Vector2 error = bikeViewport - screenCenter;
    // Each edge term is positive only past that edge's margin line: center x 640, margin 60 and
    // error.x 700 give errorRight 700 - 580 = 120.
    float errorLeft = -screenCenter.x + marginLeft - error.x;
    float errorRight = error.x - (screenCenter.x - marginRight);
    float errorTop = error.y - (screenCenter.y - marginTop);
    float errorBottom = -screenCenter.y + marginBottom - error.y;
    float errorX = Mathf.Max(errorLeft, errorRight);
    float errorY = Mathf.Max(errorTop, errorBottom);
    // Fraction of the offset lying past the margin; scaling error by 1 - scale lands it on the
    // margin line, so 120 / 700 takes error.x from 700 to 580.
    float scaleX = errorX > 0 ? errorX / Mathf.Abs(error.x) : 0;
    float scaleY = errorY > 0 ? errorY / Mathf.Abs(error.y) : 0;
    float scaleError = Mathf.Max(scaleX, scaleY);
    bool isOnEdge = false;
    if (scaleError > 0)
    {
      error = error * (1 - scaleError);

      // Only points more than 150 units past a margin count, so a bike just off-screen shows
      // nothing.
      isOnEdge = errorX > 150 || errorY > 150;
    }
    float mydistance = Mathf.Min((bike.bikePosition - player.bikePosition).magnitude / magicScale, 9999);
    int roundeMyDistance = System.Convert.ToInt32(mydistance);
    bool notOneLap = roundeMyDistance > magicScale;
    bool visible = isOnEdge && notOneLap;
    distance.SetActive(visible);
    if (visible)
    {
      Transform arrTransform = arrow.transform;
      arrTransform.localRotation = Quaternion.AngleAxis(Mathf.Atan2(error.y, error.x) * Mathf.Rad2Deg, Vector3.forward);
      Transform trTransform = distance.transform;
      trTransform.localPosition = error;
      if (roundeMyDistance != lastDistance)
      {
        lastDistance = roundeMyDistance;
        // Digits peel from the ones place up: 347 gives d3 7, d2 4, d1 3 and a hidden d0; d3 is
        // never hidden here, so 0 still shows one digit.
        int distToDraw = roundeMyDistance;
        d3.spriteName = cachedDigits[distToDraw % 10];
        distToDraw = distToDraw / 10;
        d2.spriteName = cachedDigits[distToDraw % 10];
        d2.enabled = distToDraw > 0;
        distToDraw = distToDraw / 10;
        d1.spriteName = cachedDigits[distToDraw % 10];
        d1.enabled = distToDraw > 0;
        distToDraw = distToDraw / 10;
        d0.spriteName = cachedDigits[distToDraw % 10];
        d0.enabled = distToDraw > 0;
        float offsetX = 0;
        if (error.x < 0)
        {
          int firstDigit = 0;
          if (d0.enabled)
            firstDigit = 4;
          else if (d1.enabled)
            firstDigit = 3;
          else if (d2.enabled)
            firstDigit = 2;
          else if (d3.enabled)
            firstDigit = 1;
          // firstDigit counts the visible digits, giving 12n - 36: four digits shift +12, three 0,
          // two -12, one -24; the shift applies only left of center.
          offsetX = 12 - (12 * (4 - firstDigit));
        }
        // Rebuilt from the positions cached in Start so shifts never accumulate across repaints.
        d0.cachedTransform.localPosition = new Vector3(d0Pos.x + offsetX, d0Pos.y, 0);
        d1.cachedTransform.localPosition = new Vector3(d1Pos.x + offsetX, d1Pos.y, 0);
        d2.cachedTransform.localPosition = new Vector3(d2Pos.x + offsetX, d2Pos.y, 0);
        d3.cachedTransform.localPosition = new Vector3(d3Pos.x + offsetX, d3Pos.y, 0);
        dM.cachedTransform.localPosition = new Vector3(dMPos.x + offsetX, dMPos.y, 0);
      }
    }
  }

  void OnDrawGizmos()
  {
  }
}
