/*
 * A floating pre-race card for one rider: Init fills in the name and draw depths, OnClick opens
 * the rider's profile popup only before the race clock runs, and Update turns the card toward the
 * bike camera each frame.
 */
using UnityEngine;

public class StartUiRider : MonoBehaviour
{
  [HideInInspector]
  public Bike bike;

  public Profile profile;
  public UITexture avatar;
  public Animator animator;

  [SerializeField]
  private BoxCollider clickCollider;

  [SerializeField]
  private UISprite sprite;

  [System.NonSerialized]
  public bool isBoss;

  public TurboLabel riderName;

  public void Init(Profile profile, int depthPosition)
  {
    this.profile = profile;

    riderName.text = profile.name;
    name = "StartUiRider_" + profile.name;

    // Depth position 3 gives sprite depth 16 and avatar 15, keeping the avatar one below its
    // sprite and each card two steps from the next.
    int depth = 10 + depthPosition * 2;
    sprite.depth = depth;
    avatar.depth = depth - 1;
  }

  public bool isClickEnabled
  {
    set { clickCollider.enabled = value; }
  }

  public void OnClick()
  {
    if (LogicSystem.hasInstance && LogicSystem.instance.isRaceClockRunning)
      return;

    if (!PopupSystem.instance.IsActive() && !string.IsNullOrEmpty(profile.userId) && !animator.IsInTransition(0))
    {
      PlayerProfilePopup.Show(profile.userId);
    }
  }

  private void Update()
  {
    if (GameSystem.hasInstance && GameSystem.instance.bikeCamera != null)
    {
      Vector3 dirToCamera = transform.position - GameSystem.instance.bikeCamera.transform.position;
      transform.rotation = Quaternion.LookRotation(dirToCamera);
    }
  }
}
