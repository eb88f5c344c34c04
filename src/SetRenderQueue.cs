/*
 * Sets the renderer's material render queue on Awake; uniqueMaterial uses the per-object material
 * rather than the shared one.
 */
using UnityEngine;

public class SetRenderQueue : MonoBehaviour {
	public bool uniqueMaterial = false;
	public int queue = 3000;
	
	void Awake(){
		Material m;
		
		if(uniqueMaterial == false)
		{
			m = gameObject.GetComponent<Renderer>().sharedMaterial;
		}
		else
		{
			m = gameObject.GetComponent<Renderer>().material;
		}
		
		m.renderQueue = queue;
	}
}
