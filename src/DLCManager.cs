using UnityEngine;

/// <summary>
/// Empty component for downloadable content; it has no behaviour yet.
/// </summary>
public class DLCManager : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

}
