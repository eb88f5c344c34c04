/*
 * Fills a boss end screen from a BossItem: the title shows the boss name, and the picture and
 * taunt come from the boss's won-race entry when the player won, or from a randomly picked
 * lost-race entry otherwise.
 */
using UnityEngine;

public class BossScreen : MonoBehaviour, IEndscreen
{
	public UITexture pictureTexture;
	public TurboLabel titleLabel;
	public TurboLabel tauntLabel;

	private Boss boss;
	private bool didPlayerWin;

	public bool isInitialized { get; protected set; }

	public void OnScrollEnter(System.Action onScreenComplete = null)
	{
	}

	public void Init(BossItem bossItem, bool didPlayerWin)
	{
		boss = bossItem.boss;
		this.didPlayerWin = didPlayerWin;

		titleLabel.text = Language.GetTranslatedText(bossItem.boss.name);
		if (didPlayerWin)
		{
			pictureTexture.mainTexture = boss.wonRace.picture;
            tauntLabel.text = Language.GetTranslatedText(boss.wonRace.text);
        }
		else
		{
			Boss.LostRace lostRace = RandomUtil.Element<Boss.LostRace>(boss.lostRaces);
			pictureTexture.mainTexture = lostRace.picture;
			tauntLabel.text = Language.GetTranslatedText(lostRace.text);
		}

		isInitialized = true;
	}

	public void PlayBossSpeech()
	{
		// The speech is picked from the boss's side, so a player win plays the boss-lost clip.
		if (didPlayerWin)
			GameSoundManager.instance.PlayBossLost(boss, 1.5f);
		else
			GameSoundManager.instance.PlayBossWon(boss, 1.5f);
	}
}
