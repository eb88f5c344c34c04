/*
 * Adds a sprite component that plays a grid-sheet texture as a looping flipbook by swapping mesh
 * UVs. The static factories attach the component with either a loaded texture and material or an
 * atlas. BuildAnimation then slices the sheet into one UV set per frame, shrinks the quad to one
 * cell and shows frame 0. After that, LateUpdate moves through the frames on a timer by calling
 * SetFrame.
 */
using UnityEngine;

public class AnimatedSprite : AlneZo.Sprite
{

	#region Sprite
	/// <summary>
	/// Seconds each frame stays shown; SetFrame schedules the next switch at Time.time plus this
	/// value.
	/// </summary>
	public float timeBetweenFrames = 0.2f;

	public static AlneZo.Sprite Create(string file)
	{
		return CreateComponent(new GameObject(file), file);
	}

	public static AlneZo.Sprite Create(string name, string file)
	{
		return Create(name, file, "Materials/Alpha Blend No Depth Test");
	}

	
	public static AlneZo.Sprite Create(string name, string file, string materialPath)
	{
        return CreateComponent(new GameObject(name), file, materialPath);
	}

	public static AlneZo.Sprite Create(UIAtlas atlas, UISpriteData sprite)
	{
		return CreateComponent(new GameObject(sprite.name), atlas, sprite);
	}

	public static AlneZo.Sprite CreateComponent(GameObject go, string file)
	{
		return CreateComponent(go, file, "Materials/Alpha Blend No Depth Test");
	}

	public static AlneZo.Sprite CreateComponent(GameObject go, string file, string materialPath)
	{
		Texture2D texture = GameResources.LoadTexture(file);
		// A new Material is built from the loaded one so that setting mainTexture changes only
		// this sprite, not the shared material asset.
		Material mat = new Material(GameResources.LoadMaterial(materialPath));
		mat.mainTexture = texture;
		

		AnimatedSprite animatedSprite = go.AddComponent<AnimatedSprite>();
		animatedSprite.GetComponent<Renderer>().material = mat;
		animatedSprite.SetSizeFromTexture();
		
		animatedSprite.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		animatedSprite.GetComponent<Renderer>().receiveShadows = false;

		return animatedSprite;
	}

	public static AlneZo.Sprite CreateComponent(GameObject go, UIAtlas atlas, UISpriteData sprite)
	{
		AnimatedSprite animatedSprite = go.AddComponent<AnimatedSprite>();
		animatedSprite.nguiSprite = sprite;

		// Setup renderer for atlas
		animatedSprite.GetComponent<Renderer>().sharedMaterial = atlas.spriteMaterial;
		animatedSprite.atlas = atlas;

		animatedSprite.SetSizeFromTexture();

		return animatedSprite;
	}

	#endregion
	

	protected Settings settings;
	protected Vector2 [][] uvs;

	public class Settings
	{
		public int columns = 1;
		public int rows = 1;
		public int frameCount = 1;
	}

	public void BuildAnimation(Settings settings)
	{
		this.settings = settings;

		if (vertices == null)
			CreateQuadMesh();

		Texture texture = GetComponent<Renderer>().material.mainTexture;
		if (texture)
		{
			// The quad is shrunk to one cell, so a 256x128 size on a 4x2 grid becomes 64x64.
			size = new Vector2(size.x / settings.columns, size.y / settings.rows);
			ReMesh();
		}

		// Frames are numbered row by row as c + r * columns, and cells past frameCount get no UV
		// set; a 3x3 sheet with frameCount 7 fills frames 0 to 6.
		uvs = new Vector2[settings.frameCount][];
		for (int r = 0; r < settings.rows; r++)
		{
			for (int c = 0; c < settings.columns; c++)
			{
				int frame = c + r * settings.columns;
				if (frame >= settings.frameCount)
					break;

				uvs[frame] = new Vector2[uv.Length];
				for (int i = 0; i < uv.Length; i++)
				{
					// Each base UV in 0..1 is scaled into one cell and offset by that cell's
					// origin; with 4 columns, column 2 maps u from 0..1 to 0.5..0.75.
					uvs[frame][i] = new Vector2((uv[i].x / settings.columns) + ((float)c / settings.columns), (uv[i].y / settings.rows) + ((float)r / settings.rows));
				}
			}
		}

		SetFrame(0);
	}

	float nextFrame;
	int currentFrame;

	public void SetFrame(int frame)
	{
		currentFrame = frame;
		nextFrame = Time.time + timeBetweenFrames;
		// Assigning a whole array replaces the mesh UVs in one step, so frame must index a UV set
		// that BuildAnimation has built.
		m_mesh.uv = uvs[currentFrame];
	}

	void LateUpdate()
	{
		// Advances at most one frame per rendered frame and wraps to 0 after frameCount - 1;
		// SetFrame then counts the next delay from the current time.
		if (Time.time > nextFrame)
		{
			++currentFrame;
			if (currentFrame >= settings.frameCount)
				currentFrame = 0;

			SetFrame(currentFrame);
		}
	}
}
