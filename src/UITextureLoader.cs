/*
 * Loads the named texture into the sibling UITexture on Awake and records that it did, so later
 * plain LoadTexture calls do nothing. A restoring call always reloads, at High quality.
 */
using UnityEngine;

[RequireComponent (typeof(UITexture))]
public class UITextureLoader : MonoBehaviour {
	[SerializeField]
	private string texture;

    /// <summary>
    /// Looked up on each read, not cached.
    /// </summary>
    public UITexture currentTexture {
        get {
            return gameObject.GetComponent<UITexture>();
        }
    }

	private bool hasLoadedTexture = false;

	void Awake () {
		LoadTexture();
	}

	public void LoadTexture(bool isRestoring = false) {
		if (hasLoadedTexture && !isRestoring) {
			return;
		}

		UITexture uiTexture = gameObject.GetComponent<UITexture>();
		if (uiTexture != null) {
			// Restoring asks for High quality explicitly, while the first load uses the default of
			// GameResources.LoadTexture.
			if (isRestoring) {
				uiTexture.mainTexture = GameResources.LoadTexture(this.texture, Config.TextureQuality.High);
			} else {
				uiTexture.mainTexture = GameResources.LoadTexture(this.texture);
			}
		}

		hasLoadedTexture = true;
	}

	/// <summary>
	/// Clears the texture but keeps hasLoadedTexture, so only LoadTexture with isRestoring will reload it afterwards.
	/// </summary>
	public void NullTexture() {
		UITexture uiTexture = gameObject.GetComponent<UITexture>();
		if (uiTexture != null) {
			uiTexture.mainTexture = null;
		}
	}
}
