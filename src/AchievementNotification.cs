/*
 * Shows achievement pop-ups one title at a time and gathers their experience rewards into a single
 * award for the top bar. Show either displays a title at once or queues it behind the current one,
 * and adds the reward to a list that is reset when a new run of showings starts. Update keeps each
 * title up for four seconds. It then switches to the next queued title or, once the queue is
 * empty, closes the panel and hands the summed experience to the top bar progression. Skipping
 * clears the queue and forces the close on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class AchievementNotification : MonoSingleton<AchievementNotification>
{
    public Animator     achievementAnimator;
    public TurboLabel   achievementTitleLabel;
    public TurboLabel   xpLabel;

    public GameObject   anchor;
    public Action       OnAnimationComplete;

    private const float duration = 4.0f;
    /// <summary>
    /// Time.time when the current title appeared; Update measures against it, and OnClickSkip moves
    /// it into the past.
    /// </summary>
    private float timeEntered = 0.0f;

    private Queue<string> achievementQueue = new Queue<string>();
    /// <summary>
    /// Rewards of every achievement shown since the panel last opened; emptied when a new run
    /// starts and after they are sent to the top bar.
    /// </summary>
    private List<Rewards.ExperienceReward> rewards = new List<Rewards.ExperienceReward>();

    public bool isShowing
    {
        get;
        private set;
    }

    void Start()
    {
        anchor.SetActive(false);
    }

    void Update()
    {
        if (isShowing)
        {
            // Seconds the current title has been on screen.
            float deltaTime = Time.time - timeEntered;

            if (deltaTime >= duration)
            {
                // With nothing queued the panel closes and the collected rewards are sent;
                // otherwise the Switch trigger fires and the four-second timer restarts for the
                // next title.
                if (achievementQueue.Count == 0)
                {
                    achievementAnimator.SetBool("Active", false);
                    isShowing = false;
                    AnimateExperience();
                }
                else
                {
                    achievementAnimator.SetTrigger("Switch");
                    timeEntered = Time.time;
                }
            }
        }
    }

    public void Show(AchievementSystem.Achievement achievement)
    {
        achievementAnimator.SetBool("Active", true);
        anchor.SetActive(true);

        // While a title is showing, a new one waits in the queue for its turn.
        if (isShowing)
        {
            achievementQueue.Enqueue(achievement.title);
        }
        else
        {
            achievementTitleLabel.text = achievement.title;
        }

        var reward = achievement.reward;

        // The line is written whenever base plus bonus is positive, so a reward of 0 base and 5
        // bonus shows "+0XP" to a player without premium.
        if (reward.baseAmount + reward.premiumBonus > 0)
        {
            if (Premium.hasPremium)
                xpLabel.text = string.Format("+{0}XP\n<sprite name=premium>+{1}XP", reward.baseAmount, reward.premiumBonus);
            else
                xpLabel.text = string.Format("+{0}XP", reward.baseAmount);
        }
        else xpLabel.text = string.Empty;

        // Only the first achievement of a run starts the timer and drops rewards left from an
        // earlier run; later ones in the same run keep both.
        if (!isShowing)
        {
            timeEntered = Time.time;
            rewards.Clear();
        }

        rewards.Add(reward);
        isShowing = true;
    }

    void SwitchAchievementText()
    {
        // Takes the oldest queued title; Queue.Dequeue throws on an empty queue, so at least one
        // entry must be waiting.
        achievementTitleLabel.text = achievementQueue.Dequeue();
    }

    public void OnClickSkip()
    {
        // Time.time is never negative, so the elapsed time becomes at least four seconds, and with
        // the queue emptied the next Update closes the panel; that Update's AnimateExperience call
        // then finds the rewards already cleared and returns.
        timeEntered = -duration;
        achievementQueue.Clear();
        AnimateExperience();
    }

    void AnimationComplete()
    {
        if (OnAnimationComplete != null)
        {
            OnAnimationComplete();
        }
    }

    void AnimateExperience()
    {
        // Without a top bar the rewards stay listed until a later call sends them or a new run
        // clears them.
        if (!TopBar.hasInstance || rewards.Count == 0)
        {
            return;
        }

        // Totals are summed in a long and cast to int for the reward: rewards of 50+10 and 30+0
        // give 90.
        long xp = 0;
        Progression.ProgressionResult result = null;
        foreach (var reward in rewards)
        {
            xp += reward.baseAmount + reward.premiumBonus;
            if (result == null)
            {
                // The first reward's result object becomes the accumulator, and every later result
                // is merged into it.
                result = reward.result;
            }
            else
            {
                result.MergeWith(reward.result);
            }
        }

        var totalXP = new Rewards.ExperienceReward((int)xp);
        totalXP.result = result;
        TopBar.instance.topBarProgression.EnqueueExperience(totalXP, false);
        rewards.Clear();
    }
}
