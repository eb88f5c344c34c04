using UnityEngine;

/// <summary>
/// Puts the textures of the player's texture quality on the shared materials of a prefab's
/// renderers; texturePaths[i] goes to renderers[i] (without the quality suffix).
/// </summary>
public class MeshTextureLoader : MonoBehaviour
{
	public Renderer[] renderers;
	public string[] texturePaths;

	public void LoadTextures()
	{
		Config.TextureQuality quality = Config.instance.textureQuality;

		for (int i = 0; i < renderers.Length && i < texturePaths.Length; i++)
		{
			Renderer renderer = renderers[i];

			if (renderer == null || renderer.sharedMaterial == null || string.IsNullOrEmpty(texturePaths[i]))
			{
				continue;
			}

			Texture2D texture = GameResources.LoadTexture(texturePaths[i], quality);
			if (texture != null)
			{
				renderer.sharedMaterial.mainTexture = texture;
			}
		}
	}
}
