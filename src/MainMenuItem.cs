using System.Collections.Generic;
using System.Linq;
using Rewards;

/// <summary>
/// Progress state of a main menu item, in rank order (MainMenuItemList compares against Removed).
/// </summary>
public enum StateEnum
{
	Locked,
	Unlocked,
	Completed,
	Removed
}

/// <summary>
/// One entry of the main menu (a career division, mission, boss, the jam, the editor, ...). It
/// unlocks when every item named in requirementIds is completed; completing it grants its rewards,
/// is stored in GameProgress and takes its card off the menu, unless it is a permanent entry.
/// The card showing the item is built by InstantiateCard.
/// </summary>
public abstract class MainMenuItem
{
	public string id { get; private set; }

	public string title;

	public MainMenuCard card;

	public RewardSet rewards;

	/// <summary>
	/// Rewards granted by the last race on this item (cleared by GameSystem before each result).
	/// </summary>
	public List<Reward> appliedRewards = new List<Reward>();

	public string[] requirementIds;

	public int menuSortOrder;

	/// <summary>
	/// Items that name this one in their requirements; filled by SetupRequirements.
	/// </summary>
	private readonly List<MainMenuItem> dependants = new List<MainMenuItem>();

	public StateEnum state { get; private set; }

	protected MainMenuItem(string id)
	{
		this.id = id;
		title = string.Empty;
	}

	/// <summary>
	/// Permanent entries (jam, editor) stay on the menu when completed and can be completed again.
	/// </summary>
	public virtual bool shouldNeverBeRemoved
	{
		get { return false; }
	}

	public bool isCompleted
	{
		get { return MonoSingleton<GameProgress>.instance.IsCompleted(this); }
	}

	public bool isRemoved
	{
		get { return MonoSingleton<GameProgress>.instance.IsRemoved(this); }
	}

	public bool isPlayed
	{
		get { return MonoSingleton<GameProgress>.instance.IsPlayed(this); }
	}

	public bool isUnlocked
	{
		get
		{
			if (DebugSettings.instance.unlockAllMenuItems || requirementIds == null)
			{
				return true;
			}

			GameProgress gameProgress = MonoSingleton<GameProgress>.instance;
			foreach (string requirementId in requirementIds)
			{
				if (!string.IsNullOrEmpty(requirementId) && !gameProgress.IsItemCompleted(requirementId))
				{
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Unlocked but never played: the card plays its "new" animation.
	/// </summary>
	public bool isNew
	{
		get { return isUnlocked && !isPlayed && !isCompleted; }
	}

	/// <summary>
	/// A completed item whose card is still on the menu; the main menu animates it away.
	/// </summary>
	public bool shouldBeRemoved
	{
		get { return !shouldNeverBeRemoved && !isRemoved && isCompleted; }
	}

	/// <summary>
	/// Dependants that this item's completion unlocked and that have a card on the menu.
	/// </summary>
	public IEnumerable<MainMenuItem> unlockedDependants
	{
		get { return dependants.Where(d => d.card != null && d.isUnlocked); }
	}

	public abstract MainMenuCard InstantiateCard();

	/// <summary>
	/// Reads the progress state into state.
	/// </summary>
	public void SetupState()
	{
		if (isRemoved)
		{
			state = StateEnum.Removed;
		}
		else if (isCompleted && !shouldNeverBeRemoved)
		{
			state = StateEnum.Completed;
		}
		else if (isUnlocked)
		{
			state = StateEnum.Unlocked;
		}
		else
		{
			state = StateEnum.Locked;
		}
	}

	/// <summary>
	/// Registers this item as a dependant of each item it requires.
	/// </summary>
	public void SetupRequirements()
	{
		if (requirementIds == null)
		{
			return;
		}

		MainMenuItemList itemList = MonoSingleton<MainMenuItemList>.instance;
		foreach (string requirementId in requirementIds)
		{
			MainMenuItem requirement = string.IsNullOrEmpty(requirementId) ? null : itemList.GetItem(requirementId);
			if (requirement != null && !requirement.dependants.Contains(this))
			{
				requirement.dependants.Add(this);
			}
		}
	}

	/// <summary>
	/// Marks the item as the one being raced and as played.
	/// </summary>
	public void OnPlay()
	{
		MainMenuItemList.activeMainMenuItem = this;
		MonoSingleton<GameProgress>.instance.PlayItem(this);
	}

	/// <summary>
	/// Grants the first-win rewards (once for a regular item, on every completion of a permanent
	/// one), records them in appliedRewards and stores the completion.
	/// </summary>
	public virtual void Complete()
	{
		GameProgress gameProgress = MonoSingleton<GameProgress>.instance;
		bool isFirstWin = shouldNeverBeRemoved || !gameProgress.IsItemCompleted(id);

		if (isFirstWin && rewards != null)
		{
			string description = GetFullRewardDescription(string.IsNullOrEmpty(rewards.description) ? string.Empty : " - " + rewards.description);
			foreach (Reward reward in rewards.GetRewardsWithCondition(ApplyCondition.FirstWin))
			{
				reward.OnReward(description, true);
				appliedRewards.Add(reward);
			}
		}

		gameProgress.CompleteItem(this, true);
		SetupState();
	}

	public void ClearCard()
	{
		card = null;
	}

	/// <summary>
	/// Log text of a reward: the item id followed by the given description.
	/// </summary>
	protected string GetFullRewardDescription(string description)
	{
		return id + description;
	}
}
