/*
 * Main menu entry wrapping one mission. The constructor stores the win rewards as the item's
 * rewards, along with its requirement ids, the mission title and both division ids. It also writes
 * the mission's opponent into the track descriptor as regularCareerOpponent. InstantiateCard
 * builds a MissionCard from its Resources prefab and sets it up with this item. OnFinishedTrack
 * completes the item on a win; on a loss it grants and records each lose reward, if there are any.
 */
using UnityEngine;
using Rewards;

public class MissionItem : MainMenuItem
{
    public Missions.Mission mission { get; protected set; }

    public string nextDivisionItemId;
    public string divisionItemId;

    private RewardSet loseRewards;

    public MissionItem(string id, Missions.Mission mission, RewardSet winRewards, RewardSet loseRewards, string divisionItemId, string nextDivisionItemId, params string[] requirements) : base(id)
	{
        this.mission            = mission;
        this.rewards            = winRewards;
        this.loseRewards        = loseRewards;
        this.requirementIds     = requirements;
        this.nextDivisionItemId = nextDivisionItemId;
        this.title              = mission.title;
        mission.trackDesc.regularCareerOpponent = mission.opponent;
        this.divisionItemId     = divisionItemId;
    }

    public override MainMenuCard    InstantiateCard()
    {
        MissionCard prefab          = Resources.Load<MissionCard>("MainMenuCards/MissionCard");
        MissionCard _card           = UnityEngine.Object.Instantiate<MissionCard>(prefab);

        _card.Setup(this);
        return _card;
    }

    public void             OnFinishedTrack(bool won)
    {
        if(won)
        {
            // Winning a track that needs backflips sets the persistent hasUnlockedBackflips
            // variable, but only while GameProgress does not already report it.
            if(mission.trackDesc.numBackflipsRequired > 0 && !MonoSingleton<GameProgress>.instance.hasUnlockedBackflips)
            {
                MonoSingleton<TurboVariables>.instance.SetPersistentVariable("hasUnlockedBackflips", true);
            }

            this.Complete();
        }
        else if (loseRewards != null)
        {
            foreach (Reward loseReward in loseRewards.rewardList)
            {
                loseReward.OnReward("Lost " + mission.trackDesc.filename);
                appliedRewards.Add(loseReward);
            }
        }
    }
}
