using UnityEngine;

public class EnabledOnIOS : MonoBehaviour {

	// Use this for initialization
	void Start () {
		// Hides this object on its first frame, whatever the platform.
		if(gameObject != null)
		gameObject.SetActive(false);
	}
}
