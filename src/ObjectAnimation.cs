using UnityEngine;

/// <summary>
/// Spins the transform and scrolls the main texture offset at constant speeds per second.
/// </summary>
public class ObjectAnimation : MonoBehaviour {
	
	//Actually these are speeds. See OverlayAnimation for transforming aspect
	public float rotationSpeedX = 0.0f;
	public float rotationSpeedY = 0.0f;
	public float rotationSpeedZ = 0.0f;
	
	public float uvOffsetU = 0.0f;
	public float uvOffsetV = 0.0f;
	
	//These are also speeds. See OverlayAnimation for transforming aspect.
	public float uvSpeedU = 0.0f;
	public float uvSpeedV = 0.0f;
	
	private Transform myTransform;
	private Material myMaterial;
	
	// Use this for initialization
	void Start () {
		myTransform = gameObject.transform;
		if(gameObject.GetComponent<Renderer>())
		{
			// Renderer.material makes a per-object copy, so scrolling does not affect other users
			// of the shared material.
			myMaterial = gameObject.GetComponent<Renderer>().material;
		}
		
		Vector2 uvOffset = new Vector2(uvOffsetU, uvOffsetV);
		
		if(myMaterial)
		{
			myMaterial.SetTextureOffset("_MainTex", uvOffset);
		}
	}
	
	// Update is called once per frame
	void Update () {
		
		if(rotationSpeedX > 0)
		{
			myTransform.Rotate(Vector3.right * rotationSpeedX * Time.deltaTime);
		}
		else if(rotationSpeedX < 0)
		{
			// The speed's sign carries into the vector, so negative speeds turn the other way.
			myTransform.Rotate(-Vector3.left * rotationSpeedX * Time.deltaTime);
		}
		
		if(rotationSpeedY > 0)
		{
			myTransform.Rotate(Vector3.up * rotationSpeedY * Time.deltaTime);
		}
		else if(rotationSpeedY < 0)
		{
			myTransform.Rotate(-Vector3.down * rotationSpeedY * Time.deltaTime);
		}
		
		if(rotationSpeedZ > 0)
		{
			myTransform.Rotate(Vector3.forward * rotationSpeedZ * Time.deltaTime);
		}
		else if(rotationSpeedZ < 0)
		{
			myTransform.Rotate(-Vector3.back * rotationSpeedZ * Time.deltaTime);
		}
		
		if(myMaterial)
		{
			if((uvSpeedV != 0) || (uvSpeedU != 0))
			{
				Vector2 uvOffset = myMaterial.GetTextureOffset("_MainTex");
				
				//We don't have to clamp the value because it is being wrapped
				uvOffset.x -= uvSpeedU * Time.deltaTime;
					
				uvOffset.y -= uvSpeedV * Time.deltaTime;
				
				//We loop back the value between 0 and 1 ... but only for numbers greater than 1
				//it's because these textures can both be loop and also can have a position
				if(uvOffset.x > 1.0f)
				{
					// Keeps only the fraction: 2.3 becomes 0.3.
					uvOffset.x -= Mathf.Floor(uvOffset.x);
				}
			
				if(uvOffset.y > 1.0f)
				{
					uvOffset.y -= Mathf.Floor(uvOffset.y);
				}
				
				myMaterial.SetTextureOffset("_MainTex", uvOffset);
			}
		}
	}
}
