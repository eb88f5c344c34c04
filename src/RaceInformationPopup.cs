/*
 * Race intro popup with a translated title, text and start button. While it is up, the game does
 * not pause when the app goes inactive.
 */
using UnityEngine;

public class RaceInformationPopup : Popup {    
    public TurboLabel         titleLabel;
    public TurboLabel         textLabel;
    public GameObject         startNode;

    private enum State { Start, Disabled }

    /// <summary>
    /// Write-only: the start node is shown only for State.Start.
    /// </summary>
    private State state {
        set {
            startNode.SetActive(value == State.Start);
        }
    }

    static RaceInformationPopup Create() {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<RaceInformationPopup>();
        // With a GameSystem present, pausing on inactive is off until the popup is popped. onPop
        // then restores it, enables the controls and starts the speaker intro.
        if (MonoSingleton<GameSystem>.hasInstance) {
            var gameSystem = MonoSingleton<GameSystem>.instance;
            gameSystem.pauseOnInactive = false;
            popup.onPop = () => {
                    gameSystem.pauseOnInactive = true;
                    gameSystem.controls.status = Controls.Status.Enabled;
                    MonoSingleton<GameSoundManager>.instance.PlaySpeakerIntro(1.5f);
                };
        }
        popup.state = State.Disabled;
        return popup;
    }

    public static void ShowRaceStartScreen(string titleKey, string textKey) {
        var popup = Create();
        // Create leaves the popup Disabled, so the start node only appears through this path.
        popup.state = State.Start;       
        popup.titleLabel.text = Language.GetTranslatedText(titleKey);
        popup.textLabel.text = Language.GetTranslatedText(textKey);
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    public void OnClickClose() {
        OnClickBack();
    }
}
