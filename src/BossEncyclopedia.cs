using UnityEngine;

/// <summary>
/// Looks bosses up by the id of their career item ("boss1", "pro_boss1", ...), which is also the
/// file name of the boss's track. replayingBossId names the boss whose race is being replayed
/// from the time attack list, outside the career.
/// </summary>
public static class BossEncyclopedia
{
	public static string replayingBossId;

	public static Boss GetBossById(string bossId)
	{
		BossItem bossItem = GetBossItem(bossId);
		return bossItem == null ? null : bossItem.boss;
	}

	public static Texture GetBossTextureById(string bossId)
	{
		Boss boss = GetBossById(bossId);
		return boss == null ? null : boss.card.picture;
	}

	public static bool IsBossId(string id)
	{
		return GetBossItem(id) != null;
	}

	public static string GetProBossIdFromBossId(string bossId)
	{
		return "pro_" + bossId;
	}

	private static BossItem GetBossItem(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return null;
		}
		return MonoSingleton<MainMenuItemList>.instance.GetItem(id) as BossItem;
	}
}
