using UnityEngine;

/// <summary>
/// Empty component for loading downloadable tracks; it does nothing yet.
/// </summary>
public class DLCTrackLoader : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
