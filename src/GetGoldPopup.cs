/*
 * Offers real-money gold packs using one of three prepared layouts, for 3, 4 or 5 packs. Init
 * collects the enabled packs from smallest to largest and activates only the layout whose size
 * matches. Start then shrinks the larger layouts on narrower widescreens. Going back closes the
 * popup, runs onComplete after the pop, and shows the exit ad.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GetGoldPopup : Popup
{
    [SerializeField]
    private GetGoldPopupPacks packs3;
    [SerializeField]
    private GetGoldPopupPacks packs4;
    [SerializeField]
    private GetGoldPopupPacks packs5;

    /// <summary>
    /// Optional callback run once the popup has been popped via back.
    /// </summary>
    public Action onComplete;

    public void Init()
    {
        List<RealMoneyItems.GoldPack> packs = new List<RealMoneyItems.GoldPack>();
        if (RealMoneyItems.smallGoldPack.isEnabled)
            packs.Add(RealMoneyItems.smallGoldPack);
        if (RealMoneyItems.smallMediumGoldPack.isEnabled)
            packs.Add(RealMoneyItems.smallMediumGoldPack);
        if (RealMoneyItems.mediumGoldPack.isEnabled)
            packs.Add(RealMoneyItems.mediumGoldPack);
        if (RealMoneyItems.mediumLargeGoldPack.isEnabled)
            packs.Add(RealMoneyItems.mediumLargeGoldPack);
        if (RealMoneyItems.largeGoldPack.isEnabled)
            packs.Add(RealMoneyItems.largeGoldPack);

        // With fewer than three enabled packs, it falls back to the small, medium and large packs
        // whatever their enabled flags say, so a layout is always filled.
        if (packs.Count < 3)
        {
            packs.Clear();
            packs.Add(RealMoneyItems.smallGoldPack);
            packs.Add(RealMoneyItems.mediumGoldPack);
            packs.Add(RealMoneyItems.largeGoldPack);
        }

        if (packs.Count == 3)
            this.packs3.Init(packs);
        if (packs.Count == 4)
            this.packs4.Init(packs);
        if (packs.Count == 5)
            this.packs5.Init(packs);

        this.packs3.gameObject.SetActive(packs.Count == 3);
        this.packs4.gameObject.SetActive(packs.Count == 4);
        this.packs5.gameObject.SetActive(packs.Count == 5);
    }

    public override void OnEnter()
    {
        base.OnEnter();

        MonoSingleton<Analytics>.instance.TrackSwrveEvent("popup.get_gold.enter");
    }

    protected override void Start()
    {
        base.Start();

        // Reads which layout Init activated, so it depends on Init having run first. Five packs
        // scale to 0.85, four to 0.95, and three stay at 1.0. The scale goes into AnimatedScale's
        // maximum when that component exists, and into the transform otherwise.
        if (Platform.isWidescreen && Platform.screenAspectRatio < 1.7)
        {
            float scale = 1.0f;
            if (this.packs4.gameObject.activeSelf)
                scale = 0.95f;
            if (this.packs5.gameObject.activeSelf)
                scale = 0.85f;

            AnimatedScale animatedScale = this.transform.GetComponent<AnimatedScale>();
            if (animatedScale != null) {
                animatedScale.maxScale.x = scale;
                animatedScale.maxScale.y = scale;
            } else {
                this.transform.localScale = new Vector3(scale, scale, 1);
            }
        }
    }

    public override void OnClickBack()
    {
        MonoSingleton<PopupSystem>.instance.Pop(popup =>
        {
            if (this.onComplete != null) this.onComplete();
        });

        MonoSingleton<AdManager>.instance.ShowAd("exit_shop", null);
    }
}
