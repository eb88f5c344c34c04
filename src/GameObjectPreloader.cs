using UnityEngine;

/// <summary>
/// GameObjectPreloader forces a game object's materials and textures to be loaded
/// at the right time, thus avoiding a visible freeze when later trying to use them.
/// There is some strange problem with Unity that causes textures to not load correctly
/// until actually rendered, which this class solves.
/// </summary>
[RequireComponent(typeof(Camera))]
public class GameObjectPreloader : MonoBehaviour
{
	Camera preloadingCamera;
	RenderTexture rt;

	void Awake()
	{
		// Renders into a 32x32 offscreen target so the preload pass never shows on screen.
		preloadingCamera = GetComponent<Camera>();
		rt = new RenderTexture(32, 32, 24);
		rt.Create();
		preloadingCamera.targetTexture = rt;
	}

	/// <summary>
	/// Renders obj once from 0.5 m above its position, looking down at it, so its materials and
	/// textures get used before gameplay needs them.
	/// </summary>
	public void PreloadObject(GameObject obj)
	{
		Vector3 pos = obj.transform.position;

		// Shift the camera upwards 0.5 meter to get a good angle
		pos = pos + new Vector3(0, 0.5f, 0);

		preloadingCamera.transform.position = pos;
		preloadingCamera.transform.LookAt(obj.transform.position);
		preloadingCamera.Render();
	}
}
