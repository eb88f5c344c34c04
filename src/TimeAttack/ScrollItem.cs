/*
 * One pooled list row that can appear as a track, a section title or the premium countdown card.
 * Each Init overload turns on exactly one of the three child roots and turns off the other two
 * before initialising the visible one, so a reused row never shows leftovers from its last role.
 */
using UnityEngine;

namespace TimeAttack
{
    /// <summary>
    /// The different variations of objects that can be added to the list.
    /// </summary>
    public class ScrollItem : MonoBehaviour
    {
        public TrackItem trackItemRoot;
        [SerializeField] private TitleItem titleItemRoot;
        [SerializeField] private PremiumNewTrackItem premiumNewTrackItemRoot;

        public void Init(TrackItem.TrackInfo trackInfo, bool rocketMode)
        {
            trackItemRoot.gameObject.SetActive(true);
            titleItemRoot.gameObject.SetActive(false);
            premiumNewTrackItemRoot.gameObject.SetActive(false);

            trackItemRoot.Init(trackInfo, rocketMode);
        }

        public void Init(string title)
        {
            trackItemRoot.gameObject.SetActive(false);
            titleItemRoot.gameObject.SetActive(true);
            premiumNewTrackItemRoot.gameObject.SetActive(false);

            titleItemRoot.Init(title);
        }

        public void InitPremiumNewTrack()
        {
            trackItemRoot.gameObject.SetActive(false);
            titleItemRoot.gameObject.SetActive(false);
            premiumNewTrackItemRoot.gameObject.SetActive(true);

            premiumNewTrackItemRoot.Init();
        }
    }
}
