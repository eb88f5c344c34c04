using UnityEngine;

/// <summary>
/// Debug aid (DebugSettings.debugPhysicsSceneView): in the Unity editor it kept the scene view
/// on the physics bike. Outside the editor there is no scene view, so it only holds its settings.
/// </summary>
public class SceneViewCameraFollower : MonoBehaviour
{
	/// <summary>
	/// Follow this object rather than target.
	/// </summary>
	public bool followSelf;
	public Transform target;
}
