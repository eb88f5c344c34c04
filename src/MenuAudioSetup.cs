/*
 * On start, plays the looping menu ambient track at the debug-set volume, then resets sounds.
 */
using UnityEngine;

class MenuAudioSetup : MonoBehaviour {
    void Start() {
        GameSoundManager gameSoundManager = GameSoundManager.instance;
        gameSoundManager.PlayAmbientSound( "bmx_menu_01-6_loop", DebugSettings.instance.menuMusicVolume, 1f );
        gameSoundManager.ResetSounds();
    }
}
