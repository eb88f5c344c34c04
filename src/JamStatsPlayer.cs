/*
 * Fills one player entry of a stats list with an avatar, a position and a marker for the local
 * player. The avatar is fetched through AvatarManager, which Update polls each frame so the
 * download callback can run.
 */
using UnityEngine;

public class JamStatsPlayer : MonoBehaviour {
  [SerializeField] private UITexture avatar;
  [SerializeField] private TurboLabel positionLabel;
  [SerializeField] private GameObject youFrame;

  private AvatarManager avatarManager = new AvatarManager();

  public void Init(string userId, int position, bool isMe) {
    Profile profile = new Profile(userId);
    PopupButton button = GetComponent<PopupButton>();
    button.SetArgument(0, userId);
    avatarManager.GetAvatar(profile, delegate (Avatar downloadedAvatar) {
      // Falls back to the default avatar when the download has no texture.
      AvatarManager.SetPicture(downloadedAvatar.texture ?? AvatarManager.defaultAvatar, avatar);
    });

    // Positions of zero or below show "-".
    positionLabel.text = position > 0 ? position.ToString() : "-";
    youFrame.SetActive(isMe);
    gameObject.name = position.ToString();
  }

  private void Update() {
    if (avatarManager != null) {
      avatarManager.Poll();
    }
  }
}
