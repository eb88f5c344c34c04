using System;
using UnityEngine;

/// <summary>
/// A jam menu card for the daily jam quest. The menu writes the quest and its reward; the card
/// keeps the time left for today's quest and the quests completed in this round up to date.
/// </summary>
public class JamCardQuest : JamCardBase
{
    public TurboLabel questInfoLabel;
    public TurboLabel questRewardLabel;

    [SerializeField]
    private TurboLabel timeLeftLabel;

    [SerializeField]
    private TurboLabel roundProgressLabel;

    private Countdown questCountdown = new Countdown(DateTime.MaxValue);
    private int shownQuestsCompleted = -1;
    private int shownDaysInRound = -1;

    protected override void Awake()
    {
        base.Awake();
        id = "quest";
    }

    protected override void Start()
    {
        JamCardTools.UseParentMenu(this);
        base.Start();
    }

    private void Update()
    {
        JamQuestManager questManager = MonoSingleton<JamQuestManager>.instance;

        // A quest lasts until the next one is handed out, a day after it was received.
        DateTime questEnd = questManager.nextQuestReceiveDate;
        if (questEnd != questCountdown.endTime)
        {
            questCountdown = new Countdown(questEnd, questManager.questTimeNow);
            timeLeftLabel.text = questCountdown.text;
        }
        else if (questCountdown.Update(questManager.questTimeNow))
        {
            timeLeftLabel.text = questCountdown.text;
        }

        int completed = questManager.questsCompletedInActiveRound;
        int days = questManager.totalDaysInActiveRound;
        if (completed != shownQuestsCompleted || days != shownDaysInRound)
        {
            shownQuestsCompleted = completed;
            shownDaysInRound = days;
            roundProgressLabel.text = string.Format("{0}/{1}", completed, days);
        }
    }
}
