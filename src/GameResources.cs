/*
 * Loads game assets from Resources or from downloadable asset bundles, with each bundle kept per
 * texture quality. DownloadAssetBundles fetches one uncached bundle at a time, and
 * LoadAssetBundle(s) read cached ones through AssetBundleLoader. PollAssetBundles must be called
 * repeatedly to advance both, and it moves finished bundles into loadedAssetBundles.
 * LoadFromInternalOrBundle searches that list after Resources, and the texture, atlas and material
 * loaders go through it; Load and its wrappers use Resources alone. ReloadAssetBundles drops this
 * state and starts over for a new quality.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class GameResources
{
	public const string HighresAssetBundleName = "highres";
	public const string JunkyardAssetBundleName = "junkyard";
	public const string StadiumAssetBundleName = "stadium";
	public const string DesertAssetBundleName = "desert";
	public const string FavelaAssetBundleName = "favela";

	/// <summary>
	/// Every bundle handled by LoadAssetBundles, DownloadAssetBundles and DeleteOldAssetBundles
	/// comes from this list, in this order. Each one needs an entry in Game.assetBundlesVersions
	/// for GetCachedAssetBundle.
	/// </summary>
	public static string[] assetBundles =
	{
		HighresAssetBundleName,
		JunkyardAssetBundleName,
		StadiumAssetBundleName,
		DesertAssetBundleName,
		FavelaAssetBundleName,
	};

	/// <summary>
	/// Downloads into the cache, keyed by name and quality; PollAssetBundles removes an entry only
	/// when its status becomes Success.
	/// </summary>
	private static Dictionary<AssetBundleId, AssetBundleDownload> assetBundleDownloads = new Dictionary<AssetBundleId, AssetBundleDownload>();
	private static Dictionary<AssetBundleId, AssetBundleLoader> assetBundleLoaders = new Dictionary<AssetBundleId, AssetBundleLoader>();
	private static List<Bundle> loadedAssetBundles = new List<Bundle>();

	/// <summary>
	/// Starts its web request in the constructor. UnityWebRequest serves the bundle from the cache
	/// when this name and hash are stored there, and downloads it otherwise; Poll adds a readable
	/// bundle to loadedAssetBundles itself.
	/// </summary>
	public class AssetBundleLoader
	{
		AssetBundleId assetBundleId;
		public CachedAssetBundle cachedAssetBundle;
		public UnityWebRequest request;

		public bool isDone { get; protected set; }

		public float progress
		{
			get { return request.downloadProgress; }
		}

		public AssetBundleLoader(AssetBundleId id)
		{
			this.assetBundleId = id;
			this.cachedAssetBundle = GetCachedAssetBundle(id.assetBundle, id.quality);
			string url = AssetBundleDownload.GetAssetBundleUrl(id.assetBundle, id.quality);
			// A CRC of 0 turns off the CRC check. Send starts the request asynchronously, and Poll
			// watches it.
			this.request = UnityWebRequest.GetAssetBundle(url, this.cachedAssetBundle, 0);
			this.request.Send();
		}

		public void Poll()
		{
			if (this.isDone)
			{
				return;
			}

			if (this.request == null)
			{
				return;
			}

			if (this.request.isDone)
			{
				var downloadHandler = (DownloadHandlerAssetBundle)this.request.downloadHandler;

				// A null bundle still marks the loader done, so PollAssetBundles drops it. With
				// the cache entry cleared, IsAssetBundleDownloaded turns false and
				// DownloadAssetBundles can fetch the bundle again.
				if (downloadHandler.assetBundle == null)
				{
					Debug.LogError("Asset bundle " + this.cachedAssetBundle.name + " couldn't be loaded");
					// delete corrupted files from the cache, otherwise we won't ever
					// be able to download this asset again
					Caching.ClearCachedVersion(this.cachedAssetBundle.name, this.cachedAssetBundle.hash);
				}
				else
				{
					Debug.Log("Loaded asset bundle " + this.cachedAssetBundle.name);
					AddAssetBundle(this.assetBundleId, downloadHandler.assetBundle);
				}

				this.isDone = true;
			}
		}

		/// <summary>
		/// Cancels without setting isDone; because request becomes null, a later Poll returns at
		/// once.
		/// </summary>
		public void Abort()
		{
			if (this.request != null)
			{
				this.request.Abort();
				this.request = null;
			}
		}
	}

	/// <summary>
	/// A loader still in progress counts as not loaded, since only finished bundles are in the
	/// list.
	/// </summary>
	public static bool IsAssetBundleLoaded(string assetBundle, Config.TextureQuality quality)
	{
		if (IsAssetBundleIncludedInApp(assetBundle, quality))
		{
			return true;
		}

		var id = new AssetBundleId(assetBundle, quality);

		for (int i = 0; i < loadedAssetBundles.Count; ++i)
		{
			Bundle loadedAssetBundle = loadedAssetBundles[i];

			if (loadedAssetBundle.id.Equals(id))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Checks for the exact name and version hash built by GetCachedAssetBundle, so an older cached
	/// version reports false.
	/// </summary>
	public static bool IsAssetBundleDownloaded(string assetBundle, Config.TextureQuality quality)
	{
		if (IsAssetBundleIncludedInApp(assetBundle, quality))
		{
			return true;
		}

		CachedAssetBundle cached = GetCachedAssetBundle(assetBundle, quality);
		return Caching.IsVersionCached(cached);
	}

	public struct AssetBundleId : IEquatable<AssetBundleId>
	{
		public string assetBundle;
		public Config.TextureQuality quality;

		public AssetBundleId(string name, Config.TextureQuality quality)
		{
			this.assetBundle = name;
			this.quality = quality;
		}

		public override bool Equals(object obj)
		{
			return this.Equals((AssetBundleId)obj);
		}

		public bool Equals(AssetBundleId other)
		{
			return this.quality == other.quality && this.assetBundle == other.assetBundle;
		}

		public override int GetHashCode()
		{
			return this.assetBundle.GetHashCode() ^ this.quality.GetHashCode();
		}
	}

	/// <summary>
	/// Dictionary.Add throws on a duplicate key, so no loader for the same name and quality may
	/// already be pending.
	/// </summary>
	public static AssetBundleLoader LoadAssetBundle(string assetBundle, Config.TextureQuality quality)
	{
		var assetBundleId = new AssetBundleId(assetBundle, quality);
		var loader = new AssetBundleLoader(assetBundleId);
		assetBundleLoaders.Add(assetBundleId, loader);
		return loader;
	}

	/// <summary>
	/// Only bundles that are already cached and not yet loaded get a loader; uncached ones are left
	/// to DownloadAssetBundles.
	/// </summary>
	public static void LoadAssetBundles(Config.TextureQuality quality)
	{
		for (int i = 0; i < assetBundles.Length; ++i)
		{
			string assetBundle = assetBundles[i];

			if (IsAssetBundleDownloaded(assetBundle, quality) && !IsAssetBundleLoaded(assetBundle, quality))
			{
				LoadAssetBundle(assetBundle, quality);
			}
		}
	}

	/// <summary>
	/// Unload(false) frees the bundle data but keeps assets already loaded from it alive. Clearing
	/// the list stops further lookups in these bundles.
	/// </summary>
	public static void UnloadAssetBundles()
	{
		foreach (Bundle loadedAssetBundle in loadedAssetBundles)
		{
			loadedAssetBundle.bundle.Unload(false);
		}

		loadedAssetBundles.Clear();
	}

	/// <summary>
	/// Allowed only while no download is running and CountCompletedCareerTracks reports at least
	/// five.
	/// </summary>
	private static bool IsAssetBundleDownloadAllowed()
	{
		if (assetBundleDownloads.Count > 0)
		{
			return false;
		}

		if (MonoSingleton<GameProgress>.instance.progress.CountCompletedCareerTracks() < 5)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Starts a download for the first listed bundle that is not cached at the configured quality,
	/// then stops. PollAssetBundles calls back here whenever the downloads dictionary empties, so
	/// bundles download one after another.
	/// </summary>
	public static void DownloadAssetBundles()
	{
		if (!IsAssetBundleDownloadAllowed())
		{
			return;
		}

		var quality = Config.instance.textureQuality;

		foreach (string assetBundle in assetBundles)
		{
			if (IsAssetBundleDownloaded(assetBundle, quality))
			{
				continue;
			}

			var id = new AssetBundleId(assetBundle, quality);

			if (assetBundleDownloads.ContainsKey(id))
			{
				continue;
			}

			var cached = GetCachedAssetBundle(assetBundle, quality);
			assetBundleDownloads[id] = new AssetBundleDownload();
			assetBundleDownloads[id].Download(assetBundle, quality, cached);
			// Only do one download at a time for simplicity
			break;
		}
	}

	/// <summary>
	/// Loaders and downloads are aborted and forgotten before unloading, so none of them can add an
	/// old-quality bundle afterwards. Only then are cached bundles loaded for the new quality.
	/// </summary>
	public static void ReloadAssetBundles(Config.TextureQuality quality)
	{
		foreach (var assetBundleDownload in assetBundleLoaders)
		{
			assetBundleDownload.Value.Abort();
		}

		assetBundleLoaders.Clear();

		foreach (var assetBundleDownload in assetBundleDownloads)
		{
			assetBundleDownload.Value.Abort();
		}

		assetBundleDownloads.Clear();
		UnloadAssetBundles();
		LoadAssetBundles(quality);
	}

	private static void AddAssetBundle(AssetBundleId assetBundleId, AssetBundle assetBundle)
	{
		var bundle = new Bundle(assetBundleId, assetBundle);
		loadedAssetBundles.Add(bundle);
	}

	/// <summary>
	/// Finished keys are gathered in a side list and removed after each loop, because a Dictionary
	/// cannot be changed while it is being enumerated.
	/// </summary>
	public static void PollAssetBundles()
	{
		if (assetBundleDownloads.Count > 0)
		{
			List<AssetBundleId> downloadsToRemove = null;

			foreach (var download in assetBundleDownloads)
			{
				var assetBundleDownload = download.Value;
				assetBundleDownload.Poll();

				if (assetBundleDownload.status == AssetBundleDownload.Status.Success)
				{
					AddAssetBundle(download.Key, assetBundleDownload.downloadedAssetBundle);

					if (downloadsToRemove == null)
					{
						downloadsToRemove = new List<AssetBundleId>();
					}

					downloadsToRemove.Add(download.Key);
				}
			}

			if (downloadsToRemove != null)
			{
				foreach (var downloadToRemove in downloadsToRemove)
				{
					assetBundleDownloads.Remove(downloadToRemove);
				}
			}

			// Once the current downloads are finished, start the next one
			if (assetBundleDownloads.Count == 0)
			{
				DownloadAssetBundles();
			}
		}

		if (assetBundleLoaders.Count > 0)
		{
			List<AssetBundleId> loadersToRemove = null;

			foreach (var loader in assetBundleLoaders)
			{
				var assetBundleLoader = loader.Value;
				assetBundleLoader.Poll();

				// The loader already added its own bundle inside Poll, so finished loaders are
				// only dropped here, whether they succeeded or not.
				if (assetBundleLoader.isDone)
				{
					if (loadersToRemove == null)
					{
						loadersToRemove = new List<AssetBundleId>();
					}

					loadersToRemove.Add(loader.Key);
				}
			}

			if (loadersToRemove != null)
			{
				foreach (var loaderToRemove in loadersToRemove)
				{
					assetBundleLoaders.Remove(loaderToRemove);
				}
			}
		}
	}

	/// <summary>
	/// The name carries the quality text, and the version fills the last hash word. Raising a
	/// bundle's version therefore makes older cached copies miss, and DeleteOldAssetBundles can
	/// then remove them.
	/// </summary>
	private static CachedAssetBundle GetCachedAssetBundle(string assetBundle, Config.TextureQuality quality)
	{
		var cached = new CachedAssetBundle();
		cached.name = assetBundle + "_" + Platform.GetTextureQualityText(quality);
		int version = Game.assetBundlesVersions[assetBundle];
		uint crc = 0;
		{
			crc = 1;
		}
		cached.hash = new Hash128(crc, 0, 0, (uint)version);
		return cached;
	}

	/// <summary>
	/// For each bundle at this quality, only the current version stays in the cache; other
	/// qualities have different names and are untouched.
	/// </summary>
	public static void DeleteOldAssetBundles(Config.TextureQuality quality)
	{
		foreach (string assetBundle in assetBundles)
		{
			CachedAssetBundle cached = GetCachedAssetBundle(assetBundle, quality);
			Caching.ClearOtherCachedVersions(cached.name, cached.hash);
		}
	}

	/// <summary>
	/// Only the highres bundle counts as shipped, and only at qualities other than High; at High it
	/// has to be downloaded like the rest.
	/// </summary>
	private static bool IsAssetBundleIncludedInApp(string assetBundle, Config.TextureQuality quality)
	{
		if (quality != Config.TextureQuality.High && assetBundle == HighresAssetBundleName)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns null when nothing is found; giveWarning only controls the log line.
	/// </summary>
	public static T LoadFromInternalOrBundle<T>(string path, bool onlyFromBundle = false, bool giveWarning = true) where T : UnityEngine.Object
	{
		T asset = null;

		// Try using the expensive Resources.Load() method first!
		if (!onlyFromBundle)
		{
			asset = Resources.Load<T>(path);
		}

		// Fall back to asset bundles if not found in Resources
		for (int i = 0; asset == null && i < loadedAssetBundles.Count; ++i)
		{
			Bundle loadedAssetBundle = loadedAssetBundles[i];

			System.Type type = typeof(T);

			string[] extensions = GetExtensions(type);

			foreach (string extension in extensions)
			{
				// The path gets no extension of its own. For example, "ui/logo" as a Texture2D in
				// desert tries Assets/Generated/AssetBundles/desert/ui/logo.png and then .tga; the
				// first bundle in load order that has it wins.
				string assetPath = "Assets/Generated/AssetBundles/" + loadedAssetBundle.directory + "/" + path + extension;

				// Component types are taken from the loaded prefab's GameObject instead of being
				// requested as T.
				if (typeof(Component).IsAssignableFrom(type))
				{
					GameObject go = loadedAssetBundle.bundle.LoadAsset<GameObject>(assetPath);
					if (go != null)
					{
						asset = go.GetComponent<T>();
					}
				}
				else
				{
					asset = loadedAssetBundle.bundle.LoadAsset<T>(assetPath);
				}

				if (asset != null)
				{
					break;
				}
			}
		}

		if (asset == null && giveWarning)
		{
			Debug.LogWarning("Failed to load asset: " + path);
		}

		return asset;
	}

	/// <summary>
	/// A case matches when the requested type is the listed class or one of its bases, and the
	/// cases run in order. So LoadTexture&lt;Texture&gt;, and even UnityEngine.Object, gets the
	/// image extensions. Unknown types get an empty array, so the bundle search finds nothing.
	/// </summary>
	private static string[] GetExtensions(System.Type type)
	{
		if (type.IsSubclassOf(typeof(MonoBehaviour)) || type == typeof(GameObject))
		{
			return new string[] { ".prefab" };
		}

		if (type.IsAssignableFrom(typeof(Texture2D)))
		{
			return new string[] { ".png", ".tga" };
		}

		if (type.IsAssignableFrom(typeof(Material)))
		{
			return new string[] { ".mat" };
		}

		if (type.IsAssignableFrom(typeof(TextAsset)))
		{
			return new string[] { ".txt" };
		}

		if (type.IsAssignableFrom(typeof(Mesh)))
		{
			return new string[] { ".fbx" };
		}

		if (type.IsAssignableFrom(typeof(AudioClip)))
		{
			return new string[] { ".mp3", ".wav" };
		}

		Debug.LogError("Unknown type " + type);

		return new string[] { };
	}

	/// <summary>
	/// Keyed by path plus quality suffix, so each quality of an atlas is cached on its own until
	/// ClearAtlasCache.
	/// </summary>
	static Dictionary<string, UIAtlas> atlasCache = new Dictionary<string, UIAtlas>();

	public static void ClearAtlasCache()
	{
		atlasCache.Clear();
	}

	public static UIAtlas LoadAtlas(string path, Config.TextureQuality quality)
	{
		bool atlasWarning = (quality == Config.TextureQuality.Low);

		string qualityAppend = "_" + Platform.GetTextureQualityText(quality);
		string assetPath = path + qualityAppend;

		// First check the atlas cache
		UIAtlas atlas = null;

		atlasCache.TryGetValue(assetPath, out atlas);

		// UIAtlas is a UnityEngine.Object here, so this check also treats a destroyed atlas as
		// missing and reloads it.
		if (atlas != null)
		{
			return atlas;
		}

		// Else load from resources/bundle
		atlas = LoadFromInternalOrBundle<UIAtlas>(assetPath, false, atlasWarning);

		if (atlas != null)
		{
			atlasCache[assetPath] = atlas;
		}

		return atlas;
	}

	public static Texture2D LoadTexture(string path)
	{
		return LoadTexture<Texture2D>(path);
	}

	/// <summary>
	/// Walks quality indices down from the configured one to 0, using Platform.scaleSuffixes[i],
	/// and stops at the first hit; index 2 tries suffixes 2, 1, 0. The High step searches bundles
	/// only.
	/// </summary>
	public static T LoadTexture<T>(string path) where T : Texture
	{
		T texture = null;

		// Try loading the highest quality version first
		for (int i = (int)Config.instance.textureQuality; i >= 0; --i)
		{
			string quality = Platform.scaleSuffixes[i];
			bool bundleOnly = (i == (int)Config.TextureQuality.High);
			texture = LoadFromInternalOrBundle<T>(path + "_" + quality, bundleOnly, false);
			if (texture != null)
			{
				break;
			}
		}

		if (texture == null)
		{
			Debug.LogWarning("Failed to load " + path + " for any quality.");
		}

		return texture;
	}

	public static Texture2D LoadTexture(string path, Config.TextureQuality quality)
	{
		return LoadTexture<Texture2D>(path, quality);
	}

	/// <summary>
	/// Uses exactly one quality with no fallback; its suffix comes from GetTextureQualityText
	/// rather than scaleSuffixes.
	/// </summary>
	public static T LoadTexture<T>(string path, Config.TextureQuality quality) where T : Texture
	{
		string assetPath = path + "_" + Platform.GetTextureQualityText(quality);
		T asset = LoadFromInternalOrBundle<T>(assetPath, false, false);

		if (asset == null)
		{
			Debug.LogWarning("Failed to load " + assetPath);
		}

		return asset;
	}

	public static Material LoadMaterial(string file)
	{
		return LoadFromInternalOrBundle<Material>(file, false, true);
	}

	public static UnityEngine.Object LoadPrefab(string file)
	{
		return Load(file, typeof(GameObject));
	}

	public static Mesh LoadMesh(string file)
	{
		return Load(file, typeof(Mesh)) as Mesh;
	}

	public static Font LoadFont(string file)
	{
		return Load(file, typeof(Font)) as Font;
	}

	/// <summary>
	/// Searches Resources only, not bundles. A miss logs an error and requests a debugger break,
	/// and atlases get SetTextureQuality before they are returned.
	/// </summary>
	public static UnityEngine.Object Load(string file, Type type)
	{
		// Resources.Load() is a really slow function, but sometimes there is no way around it
		UnityEngine.Object asset = Resources.Load(file, type);

		if (asset == null)
		{
			Debug.LogError("Failed to load: " + file);
			Debug.DebugBreak();
		}
		else if (type == typeof(UIAtlas))
		{
			UIAtlas atlas = (UIAtlas)asset;

			atlas.SetTextureQuality();
		}

		return asset;
	}

	public static T Load<T>(string file) where T : class
	{
		return Load(file, typeof(T)) as T;
	}

	public static void FreeMemoryForGameplay()
	{
		// UnloadUnusedAssets returns an AsyncOperation that is not awaited here, so it may still
		// be running when GC.Collect runs.
		Resources.UnloadUnusedAssets();

		// Force a dummy allocation so GarbageCollector will trash all unused references.
		var x = new byte[1024][];

		for (int i = 0; i < x.Length; ++i)
		{
			x[i] = new byte[1024];
		}
		x = null;
		GC.Collect();
	}

	/// <summary>
	/// Pairs a loaded bundle with its id. directory is the bundle name alone, used as the folder
	/// segment in LoadFromInternalOrBundle paths at any quality.
	/// </summary>
	class Bundle
	{
		public AssetBundleId id;
		public AssetBundle bundle;

		public string directory
		{
			get
			{
				return this.id.assetBundle;
			}
		}

		public Bundle(AssetBundleId id, AssetBundle bundle)
		{
			this.bundle = bundle;
			this.id = id;
		}
	}
}
