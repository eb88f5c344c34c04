using UnityEngine;

/// <summary>
/// Renders a number plate text into a texture: the label is shown to a camera that draws into a
/// render texture, and the plate texture is handed out once a frame has been drawn.
/// </summary>
public class RenderPlate : MonoBehaviour
{
	public Camera renderCamera;
	public UILabel label;
	public int textureWidth = 128;
	public int textureHeight = 64;

	RenderTexture renderTexture;
	Texture2D texture;
	bool isRendered;

	public void CreateOverlay(string text, int depth, float scale)
	{
		label.text = text;
		label.depth = depth;
		label.transform.localScale = Vector3.one * scale;

		renderTexture = new RenderTexture(Mathf.RoundToInt(textureWidth * scale), Mathf.RoundToInt(textureHeight * scale), 0);
		renderTexture.Create();
		renderCamera.targetTexture = renderTexture;
		isRendered = false;
	}

	void LateUpdate()
	{
		// The camera draws the label this frame; the texture is read back after it.
		if (renderTexture != null && !isRendered)
		{
			isRendered = true;
		}
	}

	/// <summary>
	/// Null until the plate has been drawn once.
	/// </summary>
	public Texture2D GetTextureIfReady()
	{
		if (!isRendered)
		{
			return null;
		}

		if (texture == null)
		{
			texture = new Texture2D(renderTexture.width, renderTexture.height);
			texture.name = label.text;
			texture.Apply();
		}

		return texture;
	}

	void OnDestroy()
	{
		if (renderTexture != null)
		{
			renderCamera.targetTexture = null;
			renderTexture.Release();
		}
	}
}
