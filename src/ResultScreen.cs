/*
 * Builds the end-of-race participant list. Init hides the template and both nodes and shows the
 * track name. InitOpponents creates one hidden badge per score, each with a boss or avatar
 * picture. UpdateScores then moves the badges into the grid in the given order and fills their
 * labels and placements. OnScrollEnter fires the completion callback six seconds later, and Update
 * polls the avatar manager every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ResultScreen : MonoBehaviour, IEndscreen
{
	public void Init()
	{
		opponentTemplate.gameObject.SetActive(false);
		bossNode.gameObject.SetActive(false);
		regularNode.gameObject.SetActive(false);
		if (MonoSingleton<GameSystem>.hasInstance)
		{
			trackLabel.text = MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name;
		}
	}

	public void InitOpponents(List<EndScreenMenu.Score> scores, int indexOfMe)
	{
		regularNode.gameObject.SetActive(true);
		scoreToBadge = new Dictionary<EndScreenMenu.Score, ParticipantBadge>();
		for (int i = 0; i < scores.Count; i++)
		{
			EndScreenMenu.Score score = scores[i];
			ParticipantBadge participantBadge = UnityEngine.Object.Instantiate<ParticipantBadge>(opponentTemplate);
			// Badges are keyed by the Score instance, so UpdateScores must receive these same
			// Score objects or the dictionary lookup throws.
			scoreToBadge[score] = participantBadge;
			MainMenuItem activeMainMenuItem = MainMenuItemList.activeMainMenuItem;
			// Rows other than the player's get a boss picture in two cases: the active menu item
			// is a boss and the race is not on a leaderboard, or a boss is being replayed.
			if (activeMainMenuItem is BossItem && i != indexOfMe && (!MonoSingleton<GameSystem>.hasInstance || !MonoSingleton<GameSystem>.instance.settings.isPlayingOnLeaderboard))
			{
				Boss boss = (activeMainMenuItem as BossItem).boss;
				SetBossPicture(boss, MonoSingleton<GameSystem>.instance.didPlayerWin, participantBadge);
			}
			else if (i != indexOfMe && GameSystemSettings.isReplayingBoss)
			{
				Boss bossById = BossEncyclopedia.GetBossById(BossEncyclopedia.replayingBossId);
				SetBossPicture(bossById, MonoSingleton<GameSystem>.instance.didPlayerWin, participantBadge);
			}
			else
			{
				SetBadgePicture(score, participantBadge);
			}
		}
	}

	private void SetBadgePicture(EndScreenMenu.Score score, ParticipantBadge badge)
	{
		// The default avatar shows at once; a fetched avatar replaces it only if its texture is
		// not null.
		AvatarManager.SetPicture(AvatarManager.defaultAvatar, badge.profileTexture);
		if (score.profile != null && !string.IsNullOrEmpty(score.profile.userId))
		{
			avatarManager.GetAvatar(score.profile, delegate(Avatar avatar)
			{
				if (avatar.texture != null)
				{
					AvatarManager.SetPicture(avatar.texture, badge.profileTexture);
				}
			});
		}
	}

	private void SetBossPicture(Boss boss, bool won, ParticipantBadge badge)
	{
		// The picture follows the player's result: the boss's won-race picture on a win, otherwise
		// a random lost-race picture.
		badge.profileTexture.mainTexture = ((!won) ? RandomUtil.Element(boss.lostRaces).picture : boss.wonRace.picture);
	}

	public void InitBoss(BossItem boss)
	{
		// Only hides the boss node; the argument is not read.
		bossNode.gameObject.SetActive(false);
	}

	public void UpdateScores(List<EndScreenMenu.Score> sortedScores)
	{
		for (int i = 0; i < sortedScores.Count; i++)
		{
			EndScreenMenu.Score score = sortedScores[i];
			ParticipantBadge participantBadge = scoreToBadge[score];
			opponentGrid.AddChild(participantBadge.transform, false);
			string time = RaceTimeUtil.FormatTime(score.time, "N/A", "{0}:{1:D2}.{2:D3}");
			// Placement is 1-based and follows list order. It is hidden when the list has one
			// score.
			int placement = i + 1;
			bool hidePlacement = sortedScores.Count <= 1;
			// A missing profile gives a null id, which makes ParticipantBadge disable the badge's
			// button.
			string userId = (score.profile != null) ? score.profile.userId : null;
			participantBadge.Init(score.name, userId, time, placement, hidePlacement);
			participantBadge.gameObject.SetActive(true);
		}
		opponentGrid.Reposition();
	}

	public void OnScrollEnter(Action onScreenComplete = null)
	{
		this.onScreenComplete = onScreenComplete;
		// Invoke calls CompleteScreen by name after six seconds; a null callback is simply
		// skipped.
		Invoke("CompleteScreen", 6f);
	}

	private void CompleteScreen()
	{
		if (this.onScreenComplete != null)
		{
			this.onScreenComplete();
		}
	}

	private void Update()
	{
		avatarManager.Poll();
	}

	public UIGrid opponentGrid;

	public ParticipantBadge opponentTemplate;

	public TurboLabel trackLabel;

	public Transform bossNode;

	public Transform regularNode;

	private Action onScreenComplete;

	private Dictionary<EndScreenMenu.Score, ParticipantBadge> scoreToBadge;

	private AvatarManager avatarManager = new AvatarManager();
}
