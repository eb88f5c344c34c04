/*
 * Shows a countdown card for the next premium bonus track to subscribers, and a "premium ended"
 * view with a button that opens the premium popup to everyone else. Each frame it re-reads the
 * premium state, so the card switches views without being re-initialised.
 */
using UnityEngine;

namespace TimeAttack
{
    public class PremiumNewTrackItem : ClickTarget
    {
        public TurboLabel newTrackLabel;

        public GameObject premiumEndedRoot;

        private Countdown countdown;

        public void Init()
        {
            countdown = new Countdown(Premium.nextBonusTrackUnlockDate);
        }

        void Update()
        {
            if (Premium.hasPremium)
            {
                premiumEndedRoot.SetActive(false);

                countdown.endTime = Premium.nextBonusTrackUnlockDate;
                // The countdown is moved to the current unlock date every frame. The label is
                // shown and refreshed only when Update returns true, so it can stay hidden until
                // the countdown first reports text.
                if (countdown.Update(Premium.localTimeNow, Language.GetTranslatedText("MENU_MAIN_PREMIUMTRACKSCARD_COUNTDOWN_TODAY")))
                {
                    newTrackLabel.gameObject.SetActive(true);
                    newTrackLabel.text = Language.GetTranslatedText("MENU_TIMEATTACK_PREMIUMCOUNTDOWN", countdown.text);
                }
            }
            else
            {
                newTrackLabel.gameObject.SetActive(false);
                premiumEndedRoot.SetActive(true);
            }
        }

        void OnClickGetMoreTracks()
        {
            PremiumPopup.Show();
        }
    }
}
