/*
 * Debug helper for a background test scene: it waits for the game scene to become active, removes
 * its own children once, and then, with bikes disabled, lets the arrow keys fly the bike camera.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class TestBackgroundScene : MonoBehaviour
{
	bool didInitGameScene = false;
	public bool enableBikes = true;
	public float cameraSpeed = 25f;

	void Start()
	{
		Debug.LogError("This scene must be started in TURBO_DEBUG");
	}

	/// <summary>
	/// Polls the active scene name every frame until it equals Scenes.gameScene, then destroys this
	/// object's children once and sets didInitGameScene so later frames only handle the camera.
	/// </summary>
	void Update()
	{
		if (didInitGameScene)
		{
			if (!enableBikes)
				UpdateFlyingCamera();
		}
		else if (SceneManager.GetActiveScene().name == Scenes.gameScene)
		{
			NGUITools.DestroyChildren(transform);
			didInitGameScene = true;
		}
	}

	void UpdateFlyingCamera()
	{
		Transform cameraTransform = GameSystem.instance.bikeCamera.transform;

		Vector3 localPosition = cameraTransform.localPosition;

		// Movement is scaled by Time.deltaTime, so speed is in units per second: 25 by default, 75
		// with left shift held. Opposite arrows held together cancel out.
		float moveSpeed = cameraSpeed;
		
		if (Input.GetKey(KeyCode.LeftShift))
			moveSpeed *= 3;

		if (Input.GetKey(KeyCode.LeftArrow))
			localPosition.x -= moveSpeed * Time.deltaTime;

		if (Input.GetKey(KeyCode.RightArrow))
			localPosition.x += moveSpeed * Time.deltaTime;

		if (Input.GetKey(KeyCode.DownArrow))
			localPosition.y -= moveSpeed * Time.deltaTime;

		if (Input.GetKey(KeyCode.UpArrow))
			localPosition.y += moveSpeed * Time.deltaTime;

		cameraTransform.localPosition = localPosition;
	}
}
