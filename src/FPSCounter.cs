using UnityEngine;

[RequireComponent(typeof(GUIText))]
public class FPSCounter : MonoBehaviour
{
	public float updateInterval = 0.5f;
      
	void Start()
	{
		bool visible = false;
		
#if TURBO_DEBUG
		visible = true;
#endif
		
		if (!visible)
			Destroy(gameObject);
	}
}
