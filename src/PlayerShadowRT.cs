/*
 * Gives a bike a projected shadow when shadow quality is High, and turns itself off otherwise. In
 * Awake, a camera renders only the bike's meshes into a single-channel render texture, and the
 * sibling Projector casts that texture onto the scene. Every frame, Update moves the object to the
 * average position of the follow targets plus the offset recorded at start. A static counter gives
 * each instance its own "Bike" layer, so that each shadow camera only sees its own meshes.
 */
using UnityEngine;

public class PlayerShadowRT : MonoBehaviour
{
	/// <summary>
	/// Shared by all instances and advanced once per Awake, so successive shadows use Bike0, Bike1,
	/// and so on up to Bike6. The eighth shadow wraps back to Bike0.
	/// </summary>
	static int currentLayer = 0;
	const int maxLayers = 7;

	[SerializeField]
	Shader replacementShader;

	public Transform[] followTargets;

	public float alpha = 0.5f;
	
	Vector3 offset;

	Camera camera;
	Projector projector;

	public GameObject[] meshes;

	void Awake ()
	{
		if (followTargets.Length == 0)
		{
			Debug.LogWarning("No follow targets");
			gameObject.SetActive(false);
			return;
		}

        if(Config.instance.shadowQuality != Config.ShadowQuality.High)
        {
            gameObject.SetActive(false);
            return;
        }

		// The offset to the first target is kept fixed, and Update applies it to the average of
		// all targets.
		offset = transform.position - followTargets[0].position;

		camera = GetComponent<Camera>();
		projector = GetComponent<Projector>();
        
        projector.aspectRatio = camera.aspect;

		RenderTexture texture = new RenderTexture(1024, 1024, 8, RenderTextureFormat.R8);

		camera.targetTexture = texture;

		// The material is copied so that each shadow can set its own texture and alpha without
		// changing the shared asset.
		projector.material = Instantiate(projector.material);
		projector.material.SetTexture("_ShadowTex", texture);
		projector.material.SetFloat("_Alpha", alpha);

		int layer = LayerMask.NameToLayer("Bike" + currentLayer);
		// The culling mask keeps only this layer, so the camera draws just the meshes moved onto
		// it below.
		camera.cullingMask = 1 << layer;
		
		foreach(var m in meshes)
		{
			m.layer = layer;
		}

		currentLayer = (currentLayer + 1) % maxLayers;

		camera.orthographicSize = projector.orthographicSize = 30f;

		camera.SetReplacementShader(replacementShader, null);
	}

	void OnValidate()
	{
		// projector is set only in Awake, so inspector edits reach the material only after the
		// object has woken.
		if(projector)
		{
			projector.material.SetFloat("_Alpha", alpha);
		}
	}
	
	void Update ()
	{
		Vector3 sum = Vector3.zero;
		for(int i = 0; i < followTargets.Length; i++)
		{
			sum += followTargets[i].position;
		}
		// For example, targets at (0,0,0) and (2,0,4) give a centre of (1,0,2).
		sum /= followTargets.Length;

		transform.position = sum + offset;
	}
}
