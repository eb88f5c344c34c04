/*
 * Draws a textured quad, or a mesh supplied by the caller, through the MeshFilter and MeshRenderer
 * it requires. The static Create and CreateComponent overloads make the component and give it a
 * material, taken from a texture file or from an atlas sprite. They then set size with
 * SetSizeFromTexture. Start calls ReMesh once, which builds the four-vertex quad on first use and
 * places its corners from size and anchorPoint. The cached vertices, uv and colors32 arrays mirror
 * m_mesh, and every setter edits a cached array and writes it back to the mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlneZo
{
	[RequireComponent(typeof(MeshFilter))]
	[RequireComponent(typeof(MeshRenderer))]
	public class Sprite : MonoBehaviour
	{
		/// <summary>
		/// When true the mesh came from the mesh setter: ReMesh leaves it alone and CreateQuadMesh
		/// only reads its vertices back.
		/// </summary>
		protected bool customMesh = false;
		protected UISpriteData nguiSprite = null;
		protected UIAtlas atlas = null;
		internal Vector2[] uv;
		protected Vector3[] vertices;
		
		public struct Triangle
		{

			public Triangle(int v1, int v2, int v3)
			{
				this.v1 = v1;
				this.v2 = v2;
				this.v3 = v3;
			}
			
			public int v1;
			public int v2;
			public int v3;
			
		}
		
		protected Color32[] colors32;
		
		public Vector2 anchorPoint = new Vector2(0.5f, 0.5f);
		
		/// <summary>
		/// Clearing vertices makes the next CreateQuadMesh rebuild or re-read them. Null returns to
		/// the generated quad, and any other mesh switches to custom mode with no repositioning.
		/// </summary>
		public Mesh mesh
		{
			set
			{
				vertices = null;
				if (value == null)
				{
					customMesh = false;
					gameObject.GetComponent<MeshFilter>().sharedMesh = null;
					ReMesh();
				}
				else
				{
					customMesh = true;
					MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
					meshFilter.mesh = m_mesh = value;
				}
			}
		}
		
		protected Bounds bounds;
		protected Mesh m_mesh;

		public Vector2 size;
		
		/// <summary>
		/// Uses only this transform's local scale, e.g. size (100,50) at local scale (2,1) gives
		/// (200,50).
		/// </summary>
		public Vector2 scaledSize
		{
			get
			{
				return new Vector2(size.x * transform.localScale.x, size.y * transform.localScale.y);
			}
		}
		
		public bool initialized;
		
		/// <summary>
		/// Atlas-backed sprites are rebuilt from their atlas entry. Any other sprite gets its
		/// renderer settings and mesh arrays copied onto a fresh mesh instance. Copying initialized
		/// means Start on the clone skips ReMesh when the source was already set up.
		/// </summary>
		public static Sprite Create(Sprite sprite)
		{
			GameObject go = new GameObject(sprite.name);
			if (sprite.atlas != null && sprite.nguiSprite != null)
			{
				return CreateComponent(go, sprite.atlas, sprite.nguiSprite);
			}
			Sprite newSprite = go.AddComponent<Sprite>();
			newSprite.GetComponent<Renderer>().sharedMaterial = sprite.GetComponent<Renderer>().sharedMaterial;
			newSprite.GetComponent<Renderer>().shadowCastingMode = sprite.GetComponent<Renderer>().shadowCastingMode;
			newSprite.GetComponent<Renderer>().receiveShadows = sprite.GetComponent<Renderer>().receiveShadows;
			newSprite.customMesh = sprite.customMesh;
			newSprite.nguiSprite = sprite.nguiSprite;
			newSprite.atlas = sprite.atlas;
			
			MeshFilter meshFilter = newSprite.gameObject.GetComponent<MeshFilter>();
			newSprite.m_mesh = meshFilter.mesh;
			newSprite.m_mesh.Clear();
			newSprite.m_mesh.vertices = newSprite.vertices = sprite.m_mesh.vertices;
			newSprite.m_mesh.uv = newSprite.uv = sprite.m_mesh.uv;
			newSprite.m_mesh.colors32 = newSprite.colors32 = sprite.m_mesh.colors32;
			newSprite.m_mesh.bounds = newSprite.bounds = sprite.m_mesh.bounds;
			newSprite.m_mesh.triangles = sprite.m_mesh.triangles;
			newSprite.initialized = sprite.initialized;
			newSprite.anchorPoint = sprite.anchorPoint;
			newSprite.size = sprite.size;
			
			// Hack: This does not get copied by sharedMaterial for some reason.
			newSprite.GetComponent<Renderer>().sharedMaterial.renderQueue =
				sprite.GetComponent<Renderer>().sharedMaterial.renderQueue;
			return newSprite;
		}
		
		
		public static Sprite Create(string file)
		{
			GameObject go = new GameObject(file);
			return CreateComponent(go, file);
		}
		
		
		public static Sprite Create(string name, string file)
		{
			return Create(name, file, "Materials/Alpha Blend No Depth Test");
		}
		
		
		public static Sprite Create(string name, string file, string materialPath)
		{
			GameObject go = new GameObject(name);
			return CreateComponent(go, file, materialPath);
		}
		
		
		public static Sprite Create(UIAtlas atlas, UISpriteData sprite)
		{
			GameObject go = new GameObject(sprite.name);
			return CreateComponent(go, atlas, sprite);
		}
		
		public static Sprite Create(UIAtlas atlas, UISpriteData sprite, string materialPath)
		{
			UnityEngine.Material material = new Material(GameResources.LoadMaterial(materialPath));
			return Create(atlas, sprite, material);
		}
		
		public static Sprite Create(UIAtlas atlas, UISpriteData sprite, Material material)
		{
			GameObject go = new GameObject(sprite.name);
			var obj = CreateComponent(go, atlas, sprite);
			material.mainTexture = atlas.spriteMaterial.mainTexture;
			obj.GetComponent<Renderer>().sharedMaterial = material;
			return obj;
		}
		
		
		public static Sprite CreateComponent(GameObject go, string file)
		{
			return CreateComponent(go, file, "Materials/Alpha Blend No Depth Test");
		}
		
		
		/// <summary>
		/// A null file keeps the material's own texture, so SetSizeFromTexture measures that
		/// texture or falls back to 100x100.
		/// </summary>
		public static Sprite CreateComponent(GameObject go, string file, string materialPath)
		{
			var material = new Material(GameResources.LoadMaterial(materialPath));
			if (file != null)
			{
				Texture2D texture = GameResources.LoadTexture(file);
				material.mainTexture = texture;
			}
			
			Sprite sprite = go.AddComponent<Sprite>();
			sprite.GetComponent<Renderer>().sharedMaterial = material;
			sprite.SetSizeFromTexture();
			sprite.GetComponent<Renderer>().shadowCastingMode =
				UnityEngine.Rendering.ShadowCastingMode.Off;
			sprite.GetComponent<Renderer>().receiveShadows = false;
			return sprite;
		}
		
		
		/// <summary>
		/// The atlas material is shared as is, not copied, so every sprite built this way renders
		/// with the same material object.
		/// </summary>
		public static Sprite CreateComponent(GameObject go, UIAtlas atlas, UISpriteData sprite)
		{
			Sprite spr = go.AddComponent<Sprite>();
			spr.nguiSprite = sprite;
			spr.GetComponent<Renderer>().sharedMaterial = atlas.spriteMaterial;
			spr.atlas = atlas;
			spr.SetSizeFromTexture();
			return spr;
		}
		
		
		/// <summary>
		/// Priority: the atlas sprite's pixel rect, then the material's texture, and a fixed
		/// 100x100 when neither exists.
		/// </summary>
		virtual protected void SetSizeFromTexture()
		{
			Texture texture = GetComponent<Renderer>().sharedMaterial.mainTexture;
			if (nguiSprite != null)
			{
				size = new Vector2(Platform.GetOriginalTextureSize(nguiSprite.width), Platform.GetOriginalTextureSize(nguiSprite.height));
			} else if (texture != null)
			{
				size = new Vector2(Platform.GetOriginalTextureSize(texture.width), Platform.GetOriginalTextureSize(texture.height));
			} else {
				size = new Vector2(100, 100);
			}
		}
		
		/// <summary>
		/// SetColor and SetAlpha loop over colors32, so they need this call first. It sizes one
		/// color per vertex and starts them white.
		/// </summary>
		public void EnableVertexColors()
		{
			if (vertices == null)
			{
				CreateQuadMesh();
			}
			colors32 = new Color32[vertices.Length];
			SetColor(Color.white);
		}

		public void SetAlpha(byte alpha)
		{
			for (int i = 0; i < colors32.Length; ++i)
			{
				colors32[i].a = alpha;
			}
			m_mesh.colors32 = colors32;
		}

		public void SetColor(Color32 color)
		{
			for (int i = 0; i < colors32.Length; ++i)
			{
				colors32[i] = color;
			}
			m_mesh.colors32 = colors32;
		}
		
		public void SetZ(float z)
		{
			if (vertices == null)
			{
				CreateQuadMesh();
			}
			for (int i = 0; i < vertices.Length; ++i)
			{
				vertices[i].z = z;
			}
			m_mesh.vertices = vertices;
		}

		/// <summary>
		/// Scales the mesh's current UVs in place but leaves the cached uv field unchanged, e.g.
		/// scale (2,1) turns u=1 into u=2 so the texture repeats if the texture wraps.
		/// </summary>
		public void SetTextureScale(Vector2 scale)
		{
			Vector2[] uv_ = m_mesh.uv;
			for (int i = uv_.Length - 1; i >= 0; --i)
			{
				uv_[i].x *= scale.x;
				uv_[i].y *= scale.y;
			}
			m_mesh.uv = uv_;
		}
		
		/// <summary>
		/// Corners come from anchorPoint as a fraction of size. Size (100,50) with anchor (0.5,0.5)
		/// spans x -50..50 and y -25..25, and anchor (0,0) spans 0..100 and 0..50. Existing z
		/// values are kept so SetZ survives a remesh.
		/// </summary>
		public void ReMesh()
		{
			if (!customMesh)
			{
				if (vertices == null)
				{
					CreateQuadMesh();
				}
				float minX = -(anchorPoint.x) * size.x;
				float maxX = (1.0f-anchorPoint.x) * size.x;
				float minY = -(anchorPoint.y) * size.y;
				float maxY = (1.0f-anchorPoint.y) * size.y;
				// Vertex order bottom-left, top-left, bottom-right, top-right matches the uv order
				// set in CreateQuadMesh.
				vertices[0].Set(minX, minY, vertices[0].z);
				vertices[1].Set(minX, maxY, vertices[1].z);
				vertices[2].Set(maxX, minY, vertices[2].z);
				vertices[3].Set(maxX, maxY, vertices[3].z);
				m_mesh.vertices = vertices;
				m_mesh.RecalculateBounds();
				var b = m_mesh.bounds;
				var c = b.center;
				var s = b.size;
				// Bounds keep their recalculated x and y but span z from 0 to boundsOffsetZ, e.g.
				// 10 gives center 5 and depth 10.
				s.z = boundsOffsetZ;
				c.z = boundsOffsetZ / 2.0f;
				b.size = s;
				b.center = c;
				m_mesh.bounds = b;
			}
		}

		public float boundsOffsetZ;
		
		
		protected void CreateQuadMesh()
		{
			if (!customMesh)
			{
				vertices = new Vector3[4];
				if (nguiSprite == null)
				{
					uv = new Vector2[] {
						new Vector2(0, 0), 
						new Vector2(0, 1),
						new Vector2(1, 0),
						new Vector2(1, 1)
					};
				} else {
					// The atlas pixel rect is converted to 0..1 texture coordinates of the whole
					// atlas texture, so only that sprite's region is shown.
					Texture texture = atlas.texture;
					Rect outer = new Rect(nguiSprite.x, nguiSprite.y, nguiSprite.width, nguiSprite.height);
					outer = NGUIMath.ConvertToTexCoords(outer, texture.width, texture.height);
					uv = new Vector2[] {
						new Vector2(outer.xMin, outer.yMin),
						new Vector2(outer.xMin, outer.yMax),
						new Vector2(outer.xMax, outer.yMin),
						new Vector2(outer.xMax, outer.yMax)};
				}
				
				// Two triangles sharing the 1-2 diagonal cover the quad. They are flattened into
				// the six-index array Mesh.triangles expects.
				Triangle[] triangles = new Triangle[2] {
					new Triangle(0, 1, 2),
					new Triangle(1, 3, 2)};
				int[] tri = new int[triangles.Length * 3];
				for (int i = 0; i < triangles.Length; ++i)
				{
					Triangle triangle = triangles[i];
					tri[i * 3] = triangle.v1;
					tri[i * 3 + 1] = triangle.v2;
					tri[i * 3 + 2] = triangle.v3;
				}
				MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
				// MeshFilter.mesh gives this object its own mesh instance, which Clear empties
				// before the new arrays are assigned.
				m_mesh = meshFilter.mesh;
				m_mesh.Clear();

				m_mesh.vertices = vertices;
				m_mesh.uv = uv;
				m_mesh.triangles = tri;
			}
			else
			{
				vertices = m_mesh.vertices;
			}
		}



		/// <summary>
		/// Needs at least one sprite, because the packed material is taken from sprites[0] and then
		/// assigned to all of them. Each texture must be a Texture2D for the cast. PackTextures
		/// uses 1 pixel padding and an atlas of at most 2048, and returns each texture's rect in
		/// 0..1 coordinates.
		/// </summary>
		public static Rect[] MergeTexturesToAtlas(List<Sprite> sprites)
		{
			Texture2D tex = new Texture2D(1, 1, TextureFormat.ARGB32, false); 
			Texture2D[] textures = new Texture2D[sprites.Count];
			for (int i = 0; i < sprites.Count; ++i)
			{
				textures[i] = (Texture2D)sprites[i].GetComponent<Renderer>().sharedMaterial.mainTexture;
			}
			Rect[] rects = tex.PackTextures(textures, 1, 2048, false);
			Material mat = sprites[0].GetComponent<Renderer>().material;
			mat.mainTexture = tex;
			for (int i = 0; i < sprites.Count; ++i)
			{
				sprites[i].GetComponent<Renderer>().sharedMaterial = mat;
				Vector2[] uv = sprites[i].uv;
				// A sprite with no UVs yet gets its quad built first so there is something to
				// remap.
				if (uv == null)
				{
					sprites[i].ReMesh();
					uv = sprites[i].uv;
				}
				for (int j = 0; j < uv.Length; ++j)
				{
					// Maps the old 0..1 UVs into the packed rect, e.g. rect (0.5,0,0.25,0.5) sends
					// (1,1) to (0.75,0.5).
					Vector2 newCoord = new Vector2(uv[j].x * rects[i].width + rects[i].x, uv[j].y * rects[i].height + rects[i].y);
					uv[j] = newCoord;
				}
				sprites[i].m_mesh.uv = uv;
			}
			return rects;
		}

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		void OnDrawGizmosSelected()
		{
			// Draws the mesh bounds as a wire box offset by the object's position when the debug
			// flag is on.
			if (DebugSettings.instance.drawSpriteAABB)
			{
				Bounds b = m_mesh.bounds;
				Gizmos.DrawWireCube(transform.position + b.center, b.size);
			}
		}

		/// <summary>
		/// Runs ReMesh only once, so size or anchor changes made after creation but before the
		/// first frame still take effect.
		/// </summary>
		protected virtual void Start()
		{
			if (!initialized)
			{
				ReMesh();
				initialized = true;
			}
		}



	}
}
