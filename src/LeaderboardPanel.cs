/*
 * Shows a scrollable leaderboard of player rows and starts a race or replay from one of them.
 * Callers fill a de-duplicated entry list with Clear, the Insert methods and ShowMessageIfEmpty or
 * similar toggles, then call ApplyChanges. ApplyChanges splits the list into blocks of five and
 * builds rows for a window of up to three blocks. Update then slides that window as the user
 * scrolls, reusing row GameObjects from a pool, loading avatars for visible rows and asking for
 * more data near the end. Update also handles pull-to-refresh at the top, which hands control to
 * onRubberBandRefresh until ShowRefreshIndicator(false) is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TMPro;
using Drasania.Game;
using UnityEngine;
using Drasania.Game.UI;
using Drasania.Net;
using Facebook.Unity;
using Drasania;
using static Drasania.Net.LocalScores;

public class LeaderboardPanel : MonoBehaviour {

	public enum Type {
		Career,
		Jam,
		JamCombined
	}

	/// <summary>
	/// Equality and hashing use a text key, so InsertEntry rejects duplicates. Every MYSELF entry
	/// shares the key "MYSELF", so only the first self entry added is kept. Other entries match
	/// when type, userId and the three social ids all concatenate to the same string; null parts
	/// add nothing.
	/// </summary>
	public class LeaderboardEntry {
		public LeaderboardEntry(LeaderboardItem.ItemType type, string userId, string facebookId, string twitterId, string twitterHandle, string name, string username, bool isFriend, long? score) {
			this.type = type;
			this.userId = userId;
			this.facebookId = facebookId;
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.name = name;
			this.username = username;
			this.isFriend = isFriend;
			this.score = score;
		}

		public LeaderboardItem.ItemType type { get; private set; }
		public string userId { get; private set; }
		public string facebookId { get; private set; }
		public string twitterId { get; private set; }
		public string twitterHandle { get; private set; }
		public string name { get; private set; }
		public string username { get; private set; }
		public bool isFriend { get; private set; }
		public long? score { get; private set; }

		private string GetKey() {
			if(type == LeaderboardItem.ItemType.MYSELF) {
				return type.ToString();
			}
			return type.ToString() + userId + facebookId + twitterId + twitterHandle + "";
		}

		public override int GetHashCode() {
			return GetKey().GetHashCode();
		}

		public override bool Equals(object obj) {
			// The exact-type check means a subclass instance never equals a LeaderboardEntry.
			if(obj == null || obj.GetType() != typeof(LeaderboardEntry)) {
				return false;
			}
			LeaderboardEntry entry = (LeaderboardEntry)obj;
			return GetKey().Equals(entry.GetKey());
		}
	}

	[SerializeField]			private GameObject		itemTemplate;
	[SerializeField]			private GameObject		findFriendPanel;	private GameObject findFriendPanelBottom;
	[SerializeField]			private GameObject		retryPanel;			private GameObject retryPanelBottom;
	[SerializeField]			private GameObject		emptyLeaderboard;

	[SerializeField]			private UIScrollView	draggablePanel;
	[SerializeField]			private UIGrid			grid;

	[SerializeField]			private GameObject		refreshPanel;
	[SerializeField]			private LeaderboardRefreshIndicator	refreshIndicator;

	[SerializeField]			private TurboLabel		addFriendsButtonLabel;

	[SerializeField]			private int	maxNameLength				= int.MaxValue;

	[NonSerialized]		public	Action<LeaderboardPanel> onRubberBandRefresh;

	private	Texture2D	missingPicture;

	private	bool		isContractingAfterRefresh;
	private	bool		wasDragging;

	/// <summary>
	/// entrySet rejects duplicates and entryList keeps insertion order, which later becomes the
	/// rank order. InsertEntry keeps the two in step.
	/// </summary>
	private HashSet<LeaderboardEntry> entrySet				= new HashSet<LeaderboardEntry>();
	private	IList<LeaderboardEntry> entryList				= new List<LeaderboardEntry>();

	/// <summary>
	/// Pool of deactivated row GameObjects. ApplyChanges and RemoveBlock push onto it, and
	/// AddLeaderboardItem pops from it before instantiating a new row.
	/// </summary>
	private Stack<GameObject>	unusedGameObjects			= new Stack<GameObject>();

	/// <summary>
	/// Five consecutive ranked entries. When loaded is true, each item holds a live LeaderboardItem
	/// row; otherwise item is null.
	/// </summary>
	protected class Block {
		public bool		loaded;
		public List<Item>	items	= new List<Item>();

		public class Item {
			public LeaderboardEntry		entry;
			public uint					rank;

			public LeaderboardItem		item;
			public bool					isPictureLoaded;
			public bool					isPictureLoading;
		}
	}

	/// <summary>
	/// Up to three blocks (fifteen rows) exist as GameObjects at any time.
	/// </summary>
	private const int					blocksActiveAtOnce		= 3;
	private const int					blockSize				= 5;
	private int							loadedBlocks;
	/// <summary>
	/// Local y of the scroll view recorded in Init. Scroll thresholds and the pull-to-refresh
	/// distance are measured from it.
	/// </summary>
	private float						startingPosition;

	private List<Block>					blocks					= new List<Block>();

	[NonSerialized]
	public Type							type					= Type.Career;
	private AvatarManager				avatarManager			= new AvatarManager();
	[NonSerialized]
	public	bool enablePlay = true;

	private bool						showNotPlayedYet;

	public Drasania.Net.Leaderboard	lastRemoteLeaderboard	{ get; private set; }

	public Action<Drasania.Net.Leaderboard> onLoadMoreRequest;
	private bool						isLeaderboardActive		= true;

	/// <summary>
	/// retryPanelBottom is only created in Init, so these checks need Init to have run first.
	/// </summary>
	public bool							isShowingRetry {
		get {
			return retryPanel != null && (retryPanel.activeSelf || retryPanelBottom.activeSelf);
		}
	}

	public bool							isShowingFriendFinder {
		get {
			return findFriendPanel != null && findFriendPanel.activeSelf;
		}
	}

	// - Lifecycle

	public void Init() {
		// Must run before the panel is used, because it creates the bottom copies of the retry and
		// find-friend panels that Clear and the Show methods touch. The AAA and ZZZ name prefixes
		// put these panels before or after other siblings wherever children are ordered by name.
		missingPicture			= AvatarManager.defaultAvatar;

		refreshPanel.name = "AAAA-RefreshPanel";
		refreshPanel.SetActive(false);
		
		if(retryPanel != null) {
			retryPanel.name = "AAAB-RetryPanel";
			retryPanelBottom		= Instantiate(retryPanel);
			retryPanelBottom.transform.parent		= retryPanel.transform.parent;
			retryPanelBottom.name = "ZZZZ-RetryPanel";
		}

		if(findFriendPanel != null) {
			findFriendPanel.name = "AAAC-FindFriendPanel";
			findFriendPanelBottom	= Instantiate(findFriendPanel);
			findFriendPanelBottom.transform.parent	= findFriendPanel.transform.parent;
			findFriendPanelBottom.name = "ZZZY-FindFriendPanel";
		}

		Clear();

		refreshIndicator.SetVisibility(0);

		startingPosition		= draggablePanel.transform.localPosition.y;
		UpdateAddFriendsLabel();
	}

	private void Start () {
		itemTemplate.SetActive(false);
	}

	public void ScrollToTopInstant() {
		draggablePanel.ResetPosition();
		RestrictWithinBounds(true);
	}

	// - Building

	public int Count {
		get {
			return entryList.Count;
		}
	}

	/// <summary>
	/// Returns false and leaves the list untouched when an equal entry is already present.
	/// </summary>
	private bool InsertEntry(LeaderboardEntry leaderboardEntry) {
		bool result = entrySet.Add(leaderboardEntry);
		if(result) {
			entryList.Add(leaderboardEntry);
		}
		return result;
	}

	/// <summary>
	/// Only resets the entry data and the overlay panels. Existing rows stay on screen until
	/// ApplyChanges rebuilds the blocks. It also turns the not-played-yet display back on.
	/// </summary>
	public LeaderboardPanel Clear() {
		entrySet.Clear();
		entryList.Clear();
		if(retryPanel != null) {
			retryPanel.SetActive(false);
			retryPanelBottom.SetActive(false);
		}
		if(findFriendPanel != null) {
			findFriendPanel.SetActive(false);
			findFriendPanelBottom.SetActive(false);
		}
		if(emptyLeaderboard != null) {
			emptyLeaderboard.SetActive(false);
		}

		showNotPlayedYet			= true;
		return this;
	}

	/// <summary>
	/// Each remote entry is classified in order: the logged-in user, then the placeholder id when
	/// nobody is logged in, then any Facebook id, then any Twitter id or handle, otherwise OTHER.
	/// Duplicates of entries already present are skipped.
	/// </summary>
	public LeaderboardPanel InsertRemoteBoard(Drasania.Net.Leaderboard leaderboard) {
		var turboNet			= MonoSingleton<TurboNet>.instance;
		lastRemoteLeaderboard	= leaderboard;
		foreach(var entry in leaderboard) {
			LeaderboardItem.ItemType type;
			var displayName		= entry.name;
			var username		= entry.username;
			if(turboNet.user != null && entry.userId == turboNet.user.userId) {
				type			= LeaderboardItem.ItemType.MYSELF;
			} else if(!turboNet.IsAuthenticated() && entry.userId == "not_logged_in_player") {
				type			= LeaderboardItem.ItemType.MYSELF;
			} else if(!String.IsNullOrEmpty(entry.facebookId)) {
				type			= LeaderboardItem.ItemType.FACEBOOK_FRIEND;
			} else if(!String.IsNullOrEmpty(entry.twitterId) || !String.IsNullOrEmpty(entry.twitterHandle)) {
				type			= LeaderboardItem.ItemType.TWITTER_FOLLOWING;
			} else {
				type			= LeaderboardItem.ItemType.OTHER;
			}
			InsertEntry(new LeaderboardEntry(type, entry.userId, entry.facebookId, entry.twitterId, entry.twitterHandle, displayName, username, entry.isFriend, entry.score));
		}
		return this;
	}

	/// <summary>
	/// Adds the local player with the local score, or no score. Because every MYSELF entry has the
	/// same key, nothing is added if the remote board already supplied the player.
	/// </summary>
	public LeaderboardPanel InsertMissingSelf(Drasania.Net.LocalScores.Score localScore = null) {
		var player			= MonoSingleton<TurboNet>.instance.user;
		var playerUserId	= player != null ? player.userId : "not_logged_in_player";
		var playerName		= player != null ? player.username : Language.GetTranslatedText("GENERAL_PLAYER_DEFAULT_NAME");
		LeaderboardEntry selfEntry;
		var playerFacebookId	= player != null && player.IsLoggedIn<FacebookCredentials>() ? player.GetCredentials<FacebookCredentials>().facebookId : null;
		var playerTwitterId		= player != null && player.IsLoggedIn<TwitterCredentials>() ? player.GetCredentials<TwitterCredentials>().twitterId : null;
		var playerTwitterHandle	= player != null && player.IsLoggedIn<TwitterCredentials>() ? player.GetCredentials<TwitterCredentials>().twitterHandle : null;
		selfEntry				= new LeaderboardEntry(LeaderboardItem.ItemType.MYSELF, playerUserId, playerFacebookId, playerTwitterId, playerTwitterHandle, playerName, "", false, localScore != null ? localScore.score : (long?)null);
		InsertEntry(selfEntry);
		return this;
	}

	/// <summary>
	/// Adds every known Facebook friend whose Facebook id is not already on the board, each with no
	/// score, after the ranked entries.
	/// </summary>
	public LeaderboardPanel InsertMissingFacebookFriends() {
		var friendManager	= MonoSingleton<TurboNet>.instance.facebookFriendManager;
		if(friendManager == null) {
			return this;
		}

		var friendIds			= friendManager.GetFriendIds();
		foreach(var entry in entryList) {
			friendIds.Remove(entry.facebookId);
		}

		foreach(var friendId in friendIds) {
			var displayName	= friendManager.GetFriendName(friendId);
			var userId		= friendManager.GetFriendUserId(friendId);
			var username	= "";
			InsertEntry(new LeaderboardEntry(LeaderboardItem.ItemType.FACEBOOK_FRIEND, userId, friendId, null, null, displayName, username, true, null));
		}
		return this;
	}

	// For styling
	public LeaderboardPanel InsertTestData(int facebookUsersCount = 20, int twitterUsersCount = 20) {
		return this;
	}

	// - Update drawing

	public LeaderboardPanel ApplyChanges(bool resetView = true) {
		// Rebuilds everything from entryList. First, every existing row is returned to the pool
		// and the first loaded block is noted so the view can stay there.
		var firstLoadedBlock	= -1;
		HashSet<string> pictureLoadingItems			= new HashSet<string>();
		for(int i = 0; i < blocks.Count; i++) {
			var block = blocks[i];
			if(block.loaded && firstLoadedBlock == -1) {
				firstLoadedBlock = i;
			}
			for(int j = 0; j < block.items.Count; j++) {
				var item	= block.items[j];
				if(item.item != null) {
					// Avatar requests still in flight are remembered by userId. Their rebuilt
					// items are marked as loading so Update does not request them again, and the
					// pending callback can still find them by id.
					if(item.isPictureLoading) {
						pictureLoadingItems.Add(item.item.userId);
					}

					item.item.SetPictureLoading();
					item.item.userId = null;
					item.item.gameObject.SetActive(false);
					unusedGameObjects.Push(item.item.gameObject);
					item.item				= null;
				}
			}
		}

		blocks.Clear();

		loadedBlocks			= 0;
		var block2				= new Block();
		blocks.Add(block2);

		// Ranks start at 1 in list order. A new block starts after every fifth entry, so 12
		// entries give blocks of 5, 5 and 2, and 10 entries give 5, 5 and an empty third block.
		var inserted			= 0;
		uint rank = 0;
		foreach(var item in entryList) {
			var blockItem	= new Block.Item();
			blockItem.entry	= item;
			blockItem.rank	= ++rank;
			if(pictureLoadingItems.Contains(blockItem.entry.userId)) {
				blockItem.isPictureLoading = true;
			}
			block2.items.Add(blockItem);
			inserted++;
			if(inserted >= blockSize) {
				block2		= new Block();
				blocks.Add(block2);
				inserted	= 0;
			}
		}

		// Without a reset, the window reopens at the first block that was loaded before. If
		// nothing was loaded it is -1, and the window starts from block 0 instead.
		if(resetView || firstLoadedBlock == -1) {
			firstLoadedBlock	= 0;
		}
		// Loads at most three blocks starting at the chosen one, fewer if the list is short.
		for(int i = firstLoadedBlock; i < firstLoadedBlock + blocksActiveAtOnce && i < blocks.Count; i++) {
			AddBlock(blocks[i]);
		}

		// The grid is laid out once here and then left disabled, so only explicit Reposition calls
		// move rows.
		grid.enabled			= false;
		grid.animateSmoothly	= false;
		grid.Reposition();
		UpdateAddFriendsLabel();
		return this;
	}

	private void UpdateAddFriendsLabel() {
		if(!MonoSingleton<TurboNet>.instance.IsAuthenticated()) {
			addFriendsButtonLabel.text	= Language.GetTranslatedText("BUTTON_LOGINTOADDFRIENDS");
		} else if(Count <= 1) {
			addFriendsButtonLabel.text = Language.GetTranslatedText("BUTTON_ADDFRIENDS");
		} else {
			addFriendsButtonLabel.text = Language.GetTranslatedText("BUTTON_ADDMOREFRIENDS");
		}
	}

	enum BlockInsertion {
		Top,
		Bottom
	}

	/// <summary>
	/// Builds rows for an unloaded block; a loaded block is left alone. Play and watch need
	/// enablePlay or a valid score. Career boards always allow play on the player's own row.
	/// Combined jam boards show a total and no buttons.
	/// </summary>
	private void AddBlock(Block block, BlockInsertion insertion = BlockInsertion.Bottom) {
		if(block.loaded) {
			return;
		}
		// Add new player name + score
		for(int i = 0; i < block.items.Count; i++) {
			var item	= block.items[i];
			var playButton		= enablePlay && (item.entry.score.HasValue && RaceTimeUtil.IsValid(item.entry.score));
			var watchButton		= item.entry.score.HasValue && RaceTimeUtil.IsValid(item.entry.score);
			var showTotal		= false;
			if(type == Type.Career) {
				playButton		= playButton || item.entry.type == LeaderboardItem.ItemType.MYSELF;
			} else if(type == Type.JamCombined) {
				playButton		= false;
				watchButton		= false;
				showTotal		= true;
			}
			item.item			= AddLeaderboardItem(item, playButton, watchButton, showTotal);
		}
		block.loaded			= true;
		loadedBlocks++;
	}
	
	/// <summary>
	/// Returns this block's rows to the pool and clears picture state, so avatars load again when
	/// the block comes back.
	/// </summary>
	private void RemoveBlock(Block block) {
		if(!block.loaded) {
			return;
		}
		for(int i = 0; i < block.items.Count; i++) {
			var item = block.items[i];
			item.item.gameObject.SetActive(false);
			unusedGameObjects.Push(item.item.gameObject);
			item.item				= null;
			item.isPictureLoaded	= false;
			item.isPictureLoading	= false;
		}
		block.loaded			= false;
		loadedBlocks--;
	}

	/// <summary>
	/// Runs each frame while active. It polls avatar downloads, starts avatar loads for rows in
	/// loaded blocks, and shifts the loaded window by one block when the scroll position nears
	/// either end.
	/// </summary>
	private void Update() {
		if(!isLeaderboardActive) {
			return;
		}

		if(avatarManager != null) {
			avatarManager.Poll();
		}
		if(blocks.Count == 0) {
			return;
		}
		var firstLoadedBlock	= -1;
		var lastLoadedBlock		= -1;
		for(int i = 0; i < blocks.Count; i++) {
			var block = blocks[i];
			if(block.loaded) {
				if(firstLoadedBlock == -1) {
					firstLoadedBlock = i;
				}
				lastLoadedBlock = i;
				for(int j = 0; j < block.items.Count; j++) {
					var item = block.items[j];
					if(!item.isPictureLoading && !item.isPictureLoaded) {
						LoadProfilePicture(item);
					}
				}
			}
		}
		var draggableTransform	= draggablePanel.transform;
		var itemHeight			= grid.cellHeight;
		// Taken before any block is removed. With only one loaded block nothing is removed and the
		// view is not moved.
		var isDraggable			= loadedBlocks > 1;
		// Within half a block of the top while earlier blocks exist: the last block is dropped and
		// the previous one added. With cellHeight 100 this fires once y is below start + 250. The
		// view then moves up by 500 so the visible rows stay in place.
		if(firstLoadedBlock > 0 && draggableTransform.localPosition.y < startingPosition + itemHeight * blockSize * 0.5f) {
			if(isDraggable) {
				RemoveBlock(blocks[lastLoadedBlock]);
			}
			if(firstLoadedBlock - 1 >= 0) {
				AddBlock(blocks[firstLoadedBlock - 1], BlockInsertion.Top);
			}
			grid.Reposition();
			if(isDraggable) {
				draggablePanel.MoveRelative(Vector3.up * itemHeight * blockSize);
			}
			System.GC.Collect();
			Resources.UnloadUnusedAssets();
		} else if(firstLoadedBlock >= 0 && lastLoadedBlock < blocks.Count - 1) {
			// Within half a block of the bottom of the loaded window. With three loaded blocks and
			// cellHeight 100 the threshold is start + 3*... that is, start + 100*2*5 - 250 = start
			// + 750. The first block is dropped, the next one added, and the view moves down 500.
			if(draggableTransform.localPosition.y > startingPosition + itemHeight * (loadedBlocks - 1) * blockSize - itemHeight * blockSize * 0.5f) {
				if(isDraggable) {
					RemoveBlock(blocks[firstLoadedBlock]);
				}
				if(lastLoadedBlock + 1 < blocks.Count) {
					AddBlock(blocks[lastLoadedBlock + 1]);

					// Okay, we're on the last block of this leaderboard so we need to load some more.
					if(lastLoadedBlock + 2 >= blocks.Count && lastRemoteLeaderboard != null && onLoadMoreRequest != null) {
						onLoadMoreRequest(lastRemoteLeaderboard);
					}
				}

				grid.Reposition();
				if(isDraggable) {
					draggablePanel.MoveRelative(Vector3.down * itemHeight * blockSize);
				}
				System.GC.Collect();
				Resources.UnloadUnusedAssets();
			}
		}

		UpdateRubberBandRefresh(firstLoadedBlock == 0);
	}

	/// <summary>
	/// Pull-to-refresh. scrollDelta grows as the list is pulled down past its start. The indicator
	/// fades in between 50 and 90 units. Letting go on the first page beyond 90 starts a refresh.
	/// </summary>
	void UpdateRubberBandRefresh(bool isOnFirstPage) {
		float currentYPos			= draggablePanel.transform.localPosition.y;

		float scrollDelta			= startingPosition - currentYPos;

		float contractLowerBounds	= 50;
		float upperBoundsRange		= 90;
		float replaceText			= 90;
		
		if(refreshPanel.activeSelf) {
			// We have finished refreshing, wait for the user to end their drag.
			return;
		}

		// After a refresh ends, nothing can start another until the list springs back within 50
		// units while on the first page.
		if(isContractingAfterRefresh) {
			if(isOnFirstPage && scrollDelta < contractLowerBounds) {
				isContractingAfterRefresh = false;
			}
			return;
		}

		float visibility		= Mathf.InverseLerp(contractLowerBounds, upperBoundsRange, scrollDelta);

        // Fix bounce when refreshing for realz
        if (!draggablePanel.isDragging && !wasDragging)
			visibility = 0;

		visibility				= Mathf.Clamp01(visibility);
		refreshIndicator.SetVisibility(visibility);
		// Fires on the frame the drag ends. onRubberBandRefresh is called without a null check, so
		// it must be set before a pull can complete. Dragging stays disabled until
		// ShowRefreshIndicator(false).
		if(isOnFirstPage && !draggablePanel.isDragging && wasDragging && scrollDelta > replaceText && !refreshPanel.activeSelf) {
			ShowRefreshIndicator(true);
			grid.animateSmoothly	= false;
			grid.Reposition();
			draggablePanel.StopMomentum();
			// Shifts the content up by one row, keeping the now-visible refresh panel in view
			// while the refresh runs.
			draggablePanel.MoveRelative(new Vector3(0, grid.cellHeight, 0));

			// Play any animations we may have.
			if(retryPanel != null && retryPanel.activeSelf) {
				grid.enabled			= true;
				grid.animateSmoothly	= true;

				retryPanel.SetActive(false);
				retryPanelBottom.SetActive(false);
			}

			onRubberBandRefresh(this);
		}
		wasDragging			= draggablePanel.isDragging;
	}

	/// <summary>
	/// Showing locks dragging. Hiding only acts when the refresh panel is up. Hiding briefly
	/// enables the grid for one smooth reposition, re-enables dragging, and arms
	/// isContractingAfterRefresh.
	/// </summary>
	public LeaderboardPanel ShowRefreshIndicator(bool show) {
		if(show) {
			refreshIndicator.SetVisibility(1);
			refreshIndicator.StartSpinning();
			refreshPanel.SetActive(true);
			draggablePanel.enabled	= false;
		} else if(!show && refreshPanel.activeSelf) {
			refreshIndicator.SetVisibility(0);
			refreshIndicator.StopSpinning();
			refreshPanel.SetActive(false);
			grid.enabled			= true;
			grid.animateSmoothly	= true;
			grid.Reposition();
			grid.animateSmoothly	= false;
			grid.enabled			= false;
			draggablePanel.enabled	= true;
			isContractingAfterRefresh = true;
		}

		return this;
	}

	/// <summary>
	/// Marks the item as loading and requests an avatar by userId, else Facebook id, else Twitter
	/// id. If the item has none of these, it settles at once with the default picture via item.id.
	/// The id passed to PictureDownloaded is later matched against LeaderboardItem.id.
	/// </summary>
	private void LoadProfilePicture(Block.Item blockItem) {
		LeaderboardItem item			= blockItem.item;
		blockItem.isPictureLoading		= true;

		if(item.userId != null) {
			Profile profile				= new Profile();
			profile.userId				= item.userId;
			profile.name				= item.username;
			profile.facebookId			= item.facebookId;
			profile.twitterId			= item.twitterId;
			avatarManager.GetAvatar(profile, (Avatar avatar) => {
				PictureDownloaded(profile.userId, avatar.texture);
			});
		} else if(item.facebookId != null) {
			var itemFacebookId			= item.facebookId;
			avatarManager.GetFacebookAvatar(itemFacebookId, (Avatar avatar) => {
				PictureDownloaded(itemFacebookId, avatar.texture);
			});
		} else if(item.twitterId != null) {
			var itemTwitterId			= item.twitterId;
			avatarManager.GetTwitterAvatar(itemTwitterId, (Avatar avatar) => {
				PictureDownloaded(itemTwitterId, avatar.texture);
			});
		} else {
			PictureDownloaded(item.id, null);
		}
	}

	/// <summary>
	/// A result for a row that is no longer in a loaded block is dropped. A null texture becomes
	/// the default avatar.
	/// </summary>
	private void PictureDownloaded(string itemId, Texture2D texture) {
		var blockItem = GetBlockItemById(itemId);
		if(blockItem == null) {
			return;
		}
		blockItem.isPictureLoading	= false;
		blockItem.isPictureLoaded	= true;
		blockItem.item.SetPicture(texture ?? missingPicture);
	}

	/// <summary>
	/// Searches only loaded blocks and returns the first item whose row id matches.
	/// </summary>
	private Block.Item GetBlockItemById(string itemId) {
		for(int i = 0; i < blocks.Count; i++) {
			var block		= blocks[i];
			if(!block.loaded) {
				continue;
			}
			for(int j = 0; j < block.items.Count; j++) {
				var blockItem		= block.items[j];
				if(blockItem.item.id == itemId) {
					return block.items[j];
				}
			}
		}
		return null;
	}

		
	protected LeaderboardItem AddLeaderboardItem(Block.Item item, bool playButton = true, bool watchButton = true, bool showTotal = false) {
		return AddLeaderboardItem(item.entry.userId, item.entry.facebookId, item.entry.twitterId, item.entry.twitterHandle, item.rank, item.entry.name, item.entry.username, item.entry.isFriend, item.entry.score, item.entry.type, playButton, watchButton, showTotal);
	}

	/// <summary>
	/// Pops a pooled row if one exists, otherwise instantiates the template under the grid. It then
	/// overwrites every displayed field. A recycled row is put back into its picture-loading state
	/// so the previous player's avatar does not linger.
	/// </summary>
	protected LeaderboardItem AddLeaderboardItem(string userId, string facebookId, string twitterId, string twitterHandle, uint rank, string name, string username, bool isFriend, long? score, LeaderboardItem.ItemType type, bool playButton = true, bool watchButton = true, bool showTotal = false) {
		bool isRecycledItem		= false;
		GameObject itemInstance;
		if(unusedGameObjects.Count > 0) {
			itemInstance		= unusedGameObjects.Pop();
			isRecycledItem		= true;
		} else {
			itemInstance			= Instantiate(itemTemplate);
			GameObjectTools.AddChild(grid.transform, itemInstance.transform);
			// UIWrapContent doesn't like this scrollview assignement when it has a wrapcontent as a grid. It makes the grid/UIList on scroll = to position start.
			itemInstance.GetComponent<UIDragScrollView>().scrollView = null;
		}
		itemInstance.SetActive(true);

		var item						= itemInstance.GetComponent<LeaderboardItem>();
		item.rank						= rank;
		item.userId						= userId;
		item.facebookId					= facebookId;
		item.twitterId					= twitterId;
		item.twitterHandle				= twitterHandle;
		// maxNameLength defaults to int.MaxValue, which fits in uint without change.
		item.SetNameAndTime(name, username, RaceTimeUtil.ScoreToTime(score), showNotPlayedYet, (uint)maxNameLength, showTotal);
		item.playButtonEnabled			= playButton;
		item.watchButtonEnabled			= watchButton;
		item.deleteButtonEnabled		= false;
		item.type						= type;
		item.score						= score;
		item.isFriend					= isFriend;

		if(isRecycledItem) {
			item.SetPictureLoading();
		}

		return item;
	}

	// - Events
	public void RestrictWithinBounds(bool instant) {
		draggablePanel.RestrictWithinBounds(instant);
	}

	// - Keyboard & animations

	public void SetLeaderboardActive(bool active, bool instant = false) {
		// Repeated calls with the same state do nothing. Push-in blocks menu input until the
		// animation finishes. Pop-out deactivates the object when its animation finishes, or at
		// once if no animation plays.
		if(active == isLeaderboardActive) {
			return;
		}
		isLeaderboardActive			= active;

		ActiveAnimation animation	= null;
		float duration				= 0;
		if(active) {
			gameObject.SetActive(true);
			grid.Reposition();
			if(!instant) {
				animation			= MenuAnimation.PlayAnimations(gameObject, MenuAnimation.Direction.PushIn, 0, out duration);
			}
			if(animation != null) {
				MonoSingleton<MenuSystem>.instance.inputEnabled = false;
				animation.onFinished.Add(new EventDelegate(() => {
					MonoSingleton<MenuSystem>.instance.inputEnabled = true;
				}));
			}
		} else {
			if(!instant) {
				animation		= MenuAnimation.PlayAnimations(gameObject, MenuAnimation.Direction.PopOut, 0, out duration);
			}
			if(animation != null) {
				animation.onFinished.Add(new EventDelegate(() => {
					gameObject.SetActive(false);
				}));
			} else {
				gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Shows the retry panel at the top or at the bottom, never both. Showing it also cancels any
	/// running refresh spinner, and dragging is re-enabled either way.
	/// </summary>
	public LeaderboardPanel ShowRetry(bool show, bool atBottom) {
		if(retryPanel != null) {
			retryPanelBottom.SetActive(show && atBottom);
			retryPanel.SetActive(show && !atBottom);
			retryPanel.transform.localPosition	= Vector3.zero;
			if(show) {
				refreshIndicator.StopSpinning();
				refreshIndicator.SetVisibility(0);
				refreshPanel.SetActive(false);
			}
			ShowMessageIfEmpty(false);
			grid.Reposition();
			draggablePanel.enabled = true;
		}
		return this;
	}

	public LeaderboardPanel ShowFriendFinder(bool show) {
		if(findFriendPanel != null) {
			// The bottom copy of the friend finder appears only when more than seven entries are
			// listed.
			findFriendPanelBottom.SetActive(show && Count > 7);
			findFriendPanel.SetActive(show);
			ShowMessageIfEmpty(false);
		}
		return this;
	}

	public LeaderboardPanel ShowMessageIfEmpty(bool show) {
		if(emptyLeaderboard != null) {
			// The empty message only appears when show is true and no entries are listed.
			emptyLeaderboard.SetActive(show && entryList.Count == 0);
		}
		return this;
	}

	public LeaderboardPanel ShowNotPlayedYet(bool show) {
		showNotPlayedYet		= show;
		return this;
	}

	/// <summary>
	/// Starts play from a leaderboard row. opponents needs at least one element, because the first
	/// one is read whenever opponents.Count is 1 or less.
	/// </summary>
	public static void WatchOrPlay(ReplayDownloader replayDownloader, TrackDescriptor track, string boardId, List<ReplayDownloader.OpponentScore> opponents, LeaderboardItem.ItemType type, long? score, GameSystemSettings settings) {
		var gameMode		= track.isJamTrack ? GameSystem.GameMode.Jam : GameSystem.GameMode.ReplayAttack;
		if(type == LeaderboardItem.ItemType.MYSELF) {
			LocalScores localScores		= MonoSingleton<TurboNet>.instance.GetLocalScores();
			Score localScore			= localScores.FindScore(boardId);
			// Player's own row with a score: their local replay file is raced only when a local
			// score exists, its value is not above the row's score, and its blob file is on disk.
			// Otherwise the replay is downloaded, and the leaderboard is shown afterwards.
			if(score != null) {
				// Only play against myself if it's my local score.
				if(localScore == null || 
					(score != null && localScore.score > score.Value) ||
					localScore.blobFilePath == null || 
					!File.Exists(localScore.blobFilePath)) {


					var showLeaderboard = true;
					if(opponents.Count <= 1) {
						replayDownloader.DownloadAndPlayReplay(track, boardId, opponents[0].profile, settings, gameMode, showLeaderboard, null, null, null, null, true);
					} else {
						replayDownloader.DownloadAndPlayReplays(gameMode, track, boardId, opponents, settings, showLeaderboard, null, null, true);
					}
				} else {
					settings.isPlayingAgainstMyself = true;
					GameSystem.StartLevel(gameMode, track, settings, new OpponentDetails(opponents[0].profile, localScore.blobFilePath));
				}
			} else {
				// Player's own row with no score starts the level with no opponent.
				gameMode = track.isJamTrack ? GameSystem.GameMode.Jam : GameSystem.GameMode.ReplayAttack;
				GameSystem.StartLevel(gameMode, track, settings);
			}
		} else {
			// Any other row downloads that player's replay, or all the opponents' replays, and
			// does not show the leaderboard afterwards.
			bool showLeaderboard = false;
			if(opponents.Count <= 1) {
				replayDownloader.DownloadAndPlayReplay(track, boardId, opponents[0].profile, settings, gameMode, showLeaderboard, null, null, null, null, true);
			} else {
				replayDownloader.DownloadAndPlayReplays(gameMode, track, boardId, opponents, settings, showLeaderboard, null, null, true);
			}
		}
	}
}
