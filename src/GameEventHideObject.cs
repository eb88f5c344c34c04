/*
 * Every frame, hides the target object while the event category is active and shows it otherwise.
 */
using UnityEngine;


public class GameEventHideObject : MonoBehaviour
{
	public string category;
	
	public GameObject target;

	
	void Update () 
	{
		Drasania.Net.GameEventManager gameEventManager = MonoSingleton<TurboNet>.instance.gameEventManager;
		
		bool isEventActive = gameEventManager.IsEventActive(category);

		target.SetActive(!isEventActive);
	}
}
