/*
 * Shows post-race rewards and drives their top bar animations. Init merges the reward list into
 * one money reward and one XP reward, then picks the panels and labels to show. It also sets the
 * top bar to the balances from before the reward, so later animations count up toward the wallet.
 * AnimateMoneyIfActive and AnimateExperience then play per currency and for level progress,
 * running onComplete directly when there is nothing to animate. StopAnimations fast-forwards the
 * cash animation, stops its sound and blocks any further money animations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RewardScreen : MonoBehaviour
{
	public void Init(List<Rewards.Reward> rewards)
	{
		TopBar topBar = TopBar.instance;
		// An empty list yields zero amounts and a null progression result.
		this.MergeRewards(rewards, out this.moneyReward, out this.xpReward);
		Progression.ProgressionResult result = this.xpReward.result;
		if (result != null)
		{
			if (result.levelsGained > 0L)
			{
				// levelReward is looked up only when at least one level was gained.
				this.levelReward = LevelRewards.Get(result.newLevel);
			}
			// Top bar progress starts at the old level and progress, so AnimateExperience can
			// animate from there.
			topBar.topBarProgression.ShowProgression(result.oldLevel, result.oldLevelProgress);
		}
		bool hasGold = this.moneyReward.goldAmount > 0;
		bool hasCash = this.moneyReward.cashAmount > 0;
		bool hasXp = this.xpReward.baseAmount > 0;
		this.goldRoot.SetActive(hasGold);
		this.cashRoot.SetActive(hasCash);
		this.xpRoot.SetActive(false);
		// The small XP line appears only when XP shares the screen with gold or cash. The large XP
		// root is turned on only in the XP-only branch below.
		this.smallXpRoot.SetActive(hasXp && (hasGold || hasCash));
		this.premiumRoot.SetActive(Premium.hasPremium && (hasCash || hasXp));
		// Branches check gold first, then cash, then XP alone; only the first match fills its
		// labels.
		if (hasGold)
		{
			this.goldRewardLabel.text = "+" + this.moneyReward.goldAmount.ToString();
			if (hasXp)
			{
				this.smallXpLabel.text = string.Format("+{0} XP", this.xpReward.baseAmount);
				this.premiumBonusRewardLabel.text = string.Format("+{0} XP", this.xpReward.premiumBonus);
			}
		}
		else if (hasCash)
		{
			this.cashRewardLabel.text = "+" + this.moneyReward.cashAmount.ToString();
			if (hasXp)
			{
				this.smallXpLabel.text = string.Format("+{0} XP", this.xpReward.baseAmount);
				this.premiumBonusRewardLabel.text = string.Format("+{0}<sprite name=cash>\n+{1} XP", this.moneyReward.premiumCashBonus, this.xpReward.premiumBonus);
			}
			else
			{
				this.premiumBonusRewardLabel.text = string.Format("+{0}<sprite name=cash>", this.moneyReward.premiumCashBonus);
			}
		}
		else if (result == null || !hasXp)
		{
			base.gameObject.SetActive(false);
			return;
		}
		else
		{
			this.coinsRoot.SetActive(false);
			this.xpRoot.SetActive(true);
			this.xpRewardLabel.gameObject.SetActive(true);
			this.xpRewardLabel.text = string.Format("+{0} XP", this.xpReward.baseAmount);
			this.premiumBonusRewardLabel.text = string.Format("+{0} XP", this.xpReward.premiumBonus);
		}
		TopBarCurrency topBarCurrency = topBar.topBarCurrency;
		// The shown balance excludes both this reward and the level reward. With 120 gold in the
		// wallet, a reward of 15 and 5 level bars, it shows 100; the gold animation's end later
		// shows 115.
		topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold) - (this.moneyReward.goldAmount + this.levelReward.goldBars));
		topBarCurrency.ShowBalance(Currency.Cash, MonoSingleton<Wallet>.instance.GetBalance(Currency.Cash) - (long)(this.moneyReward.cashAmount + this.levelReward.totalCash));
		// Rockets are shown without the level reward's rockets.
		topBarCurrency.SetRockets(MonoSingleton<VirtualItemList>.instance.rockets.amount - this.levelReward.rockets);
	}

	public void StopAnimations()
	{
		TopBarCurrency topBarCurrency = TopBar.instance.topBarCurrency;
		// Cleared first, so later AnimateMoneyIfActive calls run onComplete without animating;
		// only the cash animation is fast-forwarded here.
		this.canAnimateRewards = false;
		if (topBarCurrency.cashRewardAnimation.isAnimating)
		{
			topBarCurrency.cashRewardAnimation.FastForward();
			if (this.cashAnimationAudioSource != null)
			{
				this.cashAnimationAudioSource.Stop();
				this.cashAnimationAudioSource = null;
			}
		}
	}

	public void AnimateExperience(Action onComplete)
	{
		Progression.ProgressionResult result = this.xpReward.result;
		if (result != null)
		{
			if (TopBar.hasInstance)
			{
				TopBarProgression topBarProgression = TopBar.instance.topBarProgression;
				topBarProgression.AnimateProgression(result, onComplete);
				// The top bar now owns onComplete; clearing it keeps the call below from running
				// it a second time.
				onComplete = null;
			}
		}
		if (onComplete != null)
		{
			onComplete();
		}
	}

	public void AnimateMoneyIfActive(Currency currency, Action onComplete = null)
	{
		TopBarCurrency topBarCurrency = TopBar.instance.topBarCurrency;
		// Animates only the requested currency, and only while animations are allowed and the
		// amount is positive; every other case runs onComplete at once.
		if (this.canAnimateRewards && currency == Currency.Gold && this.moneyReward != null && this.moneyReward.goldAmount > 0)
		{
			topBarCurrency.goldRewardAnimation.Animate(TopBarCurrencyAnimation.CurrencyType.Gold, this.moneyReward.goldAmount, this.goldOriginWidget.transform.position, delegate()
			{
				topBarCurrency.ShowBalance(Currency.Gold, MonoSingleton<Wallet>.instance.GetBalance(Currency.Gold) - this.levelReward.goldBars);
				MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardComplete();
				if (onComplete != null)
				{
					onComplete();
				}
			});
		}
		else if (this.canAnimateRewards && currency == Currency.Cash && this.moneyReward != null && this.moneyReward.cashAmount > 0)
		{
			topBarCurrency.cashRewardAnimation.Animate((long)this.moneyReward.cashAmount, this.cashOriginWidget, delegate()
			{
				topBarCurrency.ShowBalance(Currency.Cash, MonoSingleton<Wallet>.instance.GetBalance(Currency.Cash) - (long)this.levelReward.totalCash);
				MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardComplete();
				if (onComplete != null)
				{
					onComplete();
				}
			});
			// More than 10 cash picks the big sound, so 11 is big and 10 is small. The source is
			// kept so StopAnimations can stop it.
			if (this.moneyReward.cashAmount > 10)
			{
				this.cashAnimationAudioSource = MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardBig();
			}
			else
			{
				this.cashAnimationAudioSource = MonoSingleton<GameSoundManager>.instance.PlayMenuCashRewardSmall();
			}
		}
		else if (onComplete != null)
		{
			onComplete();
		}
	}

	private void MergeRewards(List<Rewards.Reward> rewards, out Rewards.MoneyReward moneyReward, out Rewards.ExperienceReward experienceReward)
	{
		int goldAmount = 0;
		int cashAmount = 0;
		int xpAmount = 0;
		Progression.ProgressionResult progressionResult = null;
		for (int i = 0; i < rewards.Count; i++)
		{
			Rewards.Reward reward = rewards[i];
			// Rewards of any other type are ignored.
			if (reward is Rewards.MoneyReward)
			{
				Rewards.MoneyReward moneyReward2 = reward as Rewards.MoneyReward;
				goldAmount += moneyReward2.goldAmount;
				cashAmount += moneyReward2.cashAmount;
			}
			else if (reward is Rewards.ExperienceReward)
			{
				Rewards.ExperienceReward experienceReward2 = reward as Rewards.ExperienceReward;
				xpAmount += experienceReward2.baseAmount;
				// The first non-null result seen becomes the accumulator, and later results are
				// merged into it in list order, changing that object in place.
				if (progressionResult == null)
				{
					progressionResult = experienceReward2.result;
				}
				else
				{
					progressionResult.MergeWith(experienceReward2.result);
				}
			}
		}
		moneyReward = new Rewards.MoneyReward(goldAmount, cashAmount);
		experienceReward = new Rewards.ExperienceReward(xpAmount);
		experienceReward.result = progressionResult;
	}

	public GameObject xpRoot;

	public GameObject coinsRoot;

	public GameObject goldRoot;

	public GameObject cashRoot;

	public GameObject smallXpRoot;

	public GameObject premiumRoot;

	public TurboLabel xpRewardLabel;

	public TurboLabel goldRewardLabel;

	public TurboLabel cashRewardLabel;

	public TurboLabel premiumBonusRewardLabel;

	public TurboLabel smallXpLabel;

	public UIWidget cashOriginWidget;

	public UIWidget goldOriginWidget;

	private Rewards.MoneyReward moneyReward;

	private Rewards.ExperienceReward xpReward;

	private LevelRewards.LevelReward levelReward;

	private AudioSource cashAnimationAudioSource;

	private bool canAnimateRewards = true;
}
