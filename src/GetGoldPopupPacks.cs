/*
 * Fills each slot with the matching pack and passes the first pack to every slot. The slot array
 * needs at least as many entries as there are packs.
 */
using System.Collections.Generic;
using UnityEngine;

public class GetGoldPopupPacks : MonoBehaviour
{
    [SerializeField]
    private GoldPopupPack[] packs;

    public void Init(List<RealMoneyItems.GoldPack> goldPacks)
    {
        for (int i = 0; i < goldPacks.Count; i++)
        {
            packs[i].Init(goldPacks[i], goldPacks[0]);
        }
    }
}
