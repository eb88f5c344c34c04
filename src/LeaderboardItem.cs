using System;
using UnityEngine;

[ExecuteInEditMode]
public class LeaderboardItem : MonoBehaviour {
	public enum ItemType {
		MYSELF = 0,
		FACEBOOK_FRIEND = 1,
		TWITTER_FOLLOWING = 2,
		OTHER = 3,
	}

	[SerializeField]
	TurboLabel rankLabel;

	[SerializeField]
	TurboLabel usernameLabel;

	[SerializeField]
	TurboLabel nameLabel;

	[SerializeField]
	TurboLabel timeLabel;

	[SerializeField]
	TurboLabel totalLabel;

	[SerializeField]
	MenuButton playButton;

	[SerializeField]
	MenuButton watchButton;

	[SerializeField]
	MenuButton deleteButton;

	[SerializeField]
	MenuButton profileButton;

	// spinner shown when loading the picture
	[SerializeField]
	GameObject pictureSpinner;

	[SerializeField]
	UIButtonColor UIwatchButton;

	[SerializeField]
	GameObject meBackground;
	
	[SerializeField]
	UISprite separatorBackground;

	public GameObject picture;

	/**
	 * Username label's position for the case that the real name
	 * of the player is displayed too
	 */
    [SerializeField]
    Vector3 usernamePosition;

	/** Name label's position for the case that we have the real name */
    [SerializeField]
    Vector3 namePosition;

    string m_userId;
    string m_realName;
    string m_username;
    ItemType m_type;
    bool m_hasScore;
    long? m_score;
    string m_facebookId;
    string m_twitterId;
    string m_twitterHandle;
    bool m_isFriend;
    uint m_rank;

    /**
     * Player's unique id to identify
     */
    public string id {
		get {
			// The first of these ids that is not null, checked in this order.
			return userId ?? facebookId ?? twitterId ?? twitterHandle;
		}
    }

	/**
	 * Player's user id (if he's a Janky Racer player)
	 */
	public string userId {
		get {
			return m_userId;
		}
		set {
			m_userId = value;

			// Argument slot 0 of every button. Slots 1 to 9 below follow the same pattern on the
			// play and watch buttons, with some also set on delete and profile.
			playButton.SetArgument(0, value);
			watchButton.SetArgument(0, value);
			deleteButton.SetArgument(0, value);
			profileButton.SetArgument(0, value);
		}
	}

	/**
	 * Player's real name
	 */
	public string realName {
		get {
			return m_realName;
		}
		set {
			m_realName = value;

			playButton.SetArgument(1, value);
			watchButton.SetArgument(1, value);
			deleteButton.SetArgument(1, value);
		}
	}

	/**
	 * Player's in-game user name
	 */
	public string username {
		get {
			return m_username;
		}
		set {
			m_username = value;

			playButton.SetArgument(2, value);
			watchButton.SetArgument(2, value);
			deleteButton.SetArgument(2, value);
		}
	}

	/**
	 * Item's type, according to it's friendship
	 */
	public ItemType type {
		get {
			return m_type;
		}
		set {
			m_type = value;

			playButton.SetArgument(3, value.ToString());
			watchButton.SetArgument(3, value.ToString());
			// This reads the property getter, which already holds the new value.
			meBackground.gameObject.SetActive(type == ItemType.MYSELF);
		}
	}

	/**
	 * Whether the player has a recorded race time or not.
	 */
	bool hasScore {
		get {
			return m_hasScore;
		}
		set {
			m_hasScore = value;

			playButton.SetArgument(4, value.ToString());
			watchButton.SetArgument(4, value.ToString());
		}
	}

	/**
	 * Player's race time, in milliseconds
	 */
	public long? score {
		get {
			return m_score;
		}
		set {
			m_score = value;

			if (value != null) {
				hasScore = true;

				// When the score is null, slot 5 keeps whatever score this pooled row showed
				// before.
				playButton.SetArgument(5, value.ToString());
				watchButton.SetArgument(5, value.ToString());
			} else {
				hasScore = false;
			}
		}
	}

	/**
	 * Player's Facebook id.
	 */
	public string facebookId {
		get {
			return m_facebookId;
		}
		set {
			m_facebookId = value;

			playButton.SetArgument(6, value);
			watchButton.SetArgument(6, value);
		}
	}

	/**
	 * Player's Twitter id.
	 */
	public string twitterId {
		get {
			return m_twitterId;
		}

		set {
			m_twitterId = value;

			playButton.SetArgument(7, value);
			watchButton.SetArgument(7, value);			
		}
	}

	/**
	 * Player's Twitter handle.
	 */
	public string twitterHandle {
		get {
			return m_twitterHandle;
		}
		set {
			m_twitterHandle = value;

			playButton.SetArgument(8, value);
			watchButton.SetArgument(8, value);
		}
	}

	/**
	 * Whether the player is a friend or not
	 */
	public bool isFriend {
		get {
			return m_isFriend;
		}
		set {
			m_isFriend = value;

			playButton.SetArgument(9, value.ToString());
			watchButton.SetArgument(9, value.ToString());
		}
	}

	/**
	 * The ranking position of the player
	 */
	public uint rank {
		get {
			return m_rank;
		}
		set {
			m_rank = value;
			
			rankLabel.text = m_rank.ToString();
			// Zero-padded so that names sort in rank order. Rank 42 becomes "Score 00000042".
			name = string.Format("Score {0:D8}", m_rank);

			// Turned on here but never turned off in this class.
			separatorBackground.enabled = true;
		}
	}

	public int pictureWidth {
		get {
			return picture.GetComponent<UIWidget>().width;
		}
	}

	public int pictureHeight {
		get {
			return picture.GetComponent<UIWidget>().height;
		}
	}

	void Awake() {
		// activates the spinner and hides the picture widget
		pictureSpinner.SetActive(true);
		picture.SetActive(false);
	}

	public bool playButtonEnabled {
		get {
			return playButton.gameObject.activeSelf;
		}
		set {
			playButton.gameObject.SetActive(value);
		}
	}

	public bool watchButtonEnabled {
		get {
			return watchButton.gameObject.activeSelf;
		}
		set {
			watchButton.gameObject.SetActive(value);
		}
	}

	public bool deleteButtonEnabled {
		get {
			return deleteButton.gameObject.activeSelf;
		}
		set {
			deleteButton.gameObject.SetActive(value);
		}
	}

	/**
	 * Sets the names and the time to this item
	 * 
	 * @param name The player's real name
	 * @param username The player's username
	 * @param time Player's time to be displayed
	 * @param showNotPlayedYet Should display a message saying that the player haven't played yet? (if there's no time)
	 * @param showTotal Whether it is showing a total or not
	 */
	public void SetNameAndTime(string name, string username, float? time, bool showNotPlayedYet, uint maxNameLength = UInt32.MaxValue, bool showTotal = false) {
		this.realName = name;
		this.username = username;

		// A username that is null or empty overrides this, and the real name is then shown in the
		// username label.
		bool hasRealName = !String.IsNullOrEmpty(name);

		/* set the name and the user label. If the username is empty, put the name there */
		if (String.IsNullOrEmpty(username)) {
			hasRealName = false;
			// When name is empty but not null, the label is set to an empty string.
			usernameLabel.text = name == null ? "<Missing Nickname>" : name;
		} else {
			usernameLabel.text = username;
		}

		if (hasRealName) {
			nameLabel.text = name;
		}

		bool timeWasSet = true;

		// The format string is passed to RaceTimeUtil. "N/A" is also passed to it.
		if (RaceTimeUtil.IsValid(time)) {
			string text = RaceTimeUtil.FormatTime(time, "N/A", "{0}:{1:D2}.{2:D3}");
			timeLabel.text = text;
		} else if (showNotPlayedYet) {
			timeLabel.text = Language.GetTranslatedText("POPUP_LEADERBOARD_NOTPLAYED");
		} else {
			timeWasSet = false;
		}

		nameLabel.gameObject.SetActive(hasRealName);
		timeLabel.gameObject.SetActive(timeWasSet);
		totalLabel.gameObject.SetActive(showTotal);

		if (showTotal) {
			var position = timeLabel.transform.localPosition;
			// Set only when showTotal is true and never put back. A reused row keeps this x
			// position even when it later shows no total.
			position.x = 350f;
			timeLabel.transform.localPosition = position;
		}

		// has the real name, use the full position, otherwise, move the username down
		if (hasRealName) {
			nameLabel.transform.localPosition = namePosition;
			usernameLabel.transform.localPosition = usernamePosition;
		} else {
			var pos = usernamePosition;
			// With no real name, the username moves to y 0 so it sits alone in the row.
			pos.y = 0f;
			usernameLabel.transform.localPosition = pos;
		}
	}

	public void SetPicture(Texture2D texture) {

		// The spinner is hidden only after this call returns.
		AvatarManager.SetPicture(texture, picture.GetComponent<UITexture>());

		// enable picture and disable spinner
		picture.SetActive(true);
		pictureSpinner.SetActive(false);
	}

	public void SetPictureLoading() {
		picture.SetActive(false);
		pictureSpinner.SetActive(true);
	}
}
