using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Switches scenes asynchronously behind the loading screen. A load fades the screen in, applies a
/// staged texture quality, loads the scene, calls onDoneLoading, keeps the screen up for the minimum
/// time the screen asked for, fades it out and then calls onTransitionDone. isLoading stays true
/// from Load until just before onTransitionDone. A Load made during another load waits for it.
/// </summary>
public static class SceneLoader
{
	public delegate void OnDoneLoadingDelegate();

	/// <summary>
	/// What the loading screen shows: the track, and for a race the mode, the settings and the
	/// opponents (versus layout).
	/// </summary>
	public class Arguments
	{
		public TrackDescriptor track;
		public GameSystem.GameMode gameMode;
		public JamEvent evnt;
		public GameSystemSettings gameSettings;
		public OpponentDetails[] gameOpponents;
		public bool fadeToBlack;
	}

	private class Request
	{
		public string scene;
		public OnDoneLoadingDelegate onDoneLoading;
		public OnDoneLoadingDelegate onTransitionDone;
		public Arguments arguments;
		public bool showLoadingScreen;
		public bool isScreenReady;
		public float minLoadingTime;
	}

	/// <summary>
	/// Runs the load coroutines; lives on a GameObject kept across scene loads.
	/// </summary>
	private class Runner : MonoBehaviour
	{
	}

	private const string loadingScreenPrefab = "LoadingScreen";

	/// <summary>
	/// Upper bounds in seconds for waiting on the screen's init callback and its fade animations;
	/// the animations themselves are shorter.
	/// </summary>
	private const float maxInitWait = 5f;
	private const float maxFadeWait = 1f;

	private static readonly Queue<Request> pending = new Queue<Request>();
	private static Runner runner;
	private static LoadingScreen loadingScreen;
	private static bool m_loadingScreenEnabled = true;
	private static Config.TextureQuality m_newTextureQuality = Config.TextureQuality.Unknown;

	public static bool isLoading { get; private set; }

	/// <summary>
	/// Setting it to false skips the loading screen for the next load only.
	/// </summary>
	public static bool loadingScreenEnabled
	{
		get { return m_loadingScreenEnabled; }
		set { m_loadingScreenEnabled = value; }
	}

	/// <summary>
	/// A texture quality staged by the options, applied to Config during the next load while the
	/// screen is covered. Reads the current quality when nothing is staged.
	/// </summary>
	public static Config.TextureQuality newTextureQuality
	{
		get
		{
			if (m_newTextureQuality == Config.TextureQuality.Unknown)
			{
				return Config.instance.textureQuality;
			}
			return m_newTextureQuality;
		}
		set { m_newTextureQuality = value; }
	}

	public static void Load(string scene, OnDoneLoadingDelegate onDoneLoading = null, OnDoneLoadingDelegate onTransitionDone = null, Arguments arguments = null)
	{
		if (runner == null)
		{
			// Nothing can still be running without the runner.
			pending.Clear();
			isLoading = false;
			var gameObject = new GameObject("SceneLoader");
			UnityEngine.Object.DontDestroyOnLoad(gameObject);
			runner = gameObject.AddComponent<Runner>();
		}

		pending.Enqueue(new Request {
			scene = scene,
			onDoneLoading = onDoneLoading,
			onTransitionDone = onTransitionDone,
			arguments = arguments ?? new Arguments(),
			showLoadingScreen = m_loadingScreenEnabled,
		});
		m_loadingScreenEnabled = true;

		if (!isLoading)
		{
			isLoading = true;
			runner.StartCoroutine(ProcessRequests());
		}
	}

	private static IEnumerator ProcessRequests()
	{
		while (pending.Count > 0)
		{
			Request request = pending.Dequeue();
			LoadingScreen screen = request.showLoadingScreen ? ShowLoadingScreen(request) : null;
			if (screen != null)
			{
				float waited = 0f;
				while (!request.isScreenReady && waited < maxInitWait)
				{
					yield return null;
					waited += Time.unscaledDeltaTime;
				}
				waited = 0f;
				while (!HasFadedIn(screen) && waited < maxFadeWait)
				{
					yield return null;
					waited += Time.unscaledDeltaTime;
				}
			}

			ApplyNewTextureQuality();

			float elapsed = 0f;
			AsyncOperation operation = null;
			try
			{
				operation = SceneManager.LoadSceneAsync(request.scene);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			while (operation != null && !operation.isDone)
			{
				yield return null;
				elapsed += Time.unscaledDeltaTime;
			}

			Call(request.onDoneLoading);

			// A load requested meanwhile replaces this transition: its screen comes down at once
			// and onTransitionDone is dropped.
			if (pending.Count > 0)
			{
				HideLoadingScreen(screen);
				continue;
			}

			if (screen != null)
			{
				while (elapsed < request.minLoadingTime)
				{
					yield return null;
					elapsed += Time.unscaledDeltaTime;
				}
				try
				{
					screen.FadeOut();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
				float waited = 0f;
				while (!HasFadedOut(screen) && waited < maxFadeWait)
				{
					yield return null;
					waited += Time.unscaledDeltaTime;
				}
				HideLoadingScreen(screen);
			}

			if (pending.Count > 0)
			{
				continue;
			}
			isLoading = false;
			Call(request.onTransitionDone);
			yield break;
		}
		isLoading = false;
	}

	private static LoadingScreen ShowLoadingScreen(Request request)
	{
		try
		{
			if (loadingScreen == null)
			{
				var prefab = Resources.Load<GameObject>(loadingScreenPrefab);
				if (prefab == null)
				{
					return null;
				}
				var gameObject = UnityEngine.Object.Instantiate(prefab);
				gameObject.name = prefab.name;
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				loadingScreen = gameObject.GetComponent<LoadingScreen>();
				if (loadingScreen == null)
				{
					return null;
				}
			}
			loadingScreen.InitLoadingScreen(request.scene, request.arguments, delegate(float minLoadingTime) {
				request.minLoadingTime = minLoadingTime;
				request.isScreenReady = true;
			});
			loadingScreen.SetEnableTouches(false);
			loadingScreen.FadeIn();
			return loadingScreen;
		}
		catch (Exception e)
		{
			// A screen that fails to set up must not stop the load itself.
			Debug.LogException(e);
			HideLoadingScreen(loadingScreen);
			return null;
		}
	}

	private static void HideLoadingScreen(LoadingScreen screen)
	{
		if (screen == null)
		{
			return;
		}
		try
		{
			screen.Reset();
			screen.SetEnableTouches(true);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	private static bool HasFadedIn(LoadingScreen screen)
	{
		return screen == null || screen.hasFadedIn;
	}

	private static bool HasFadedOut(LoadingScreen screen)
	{
		return screen == null || screen.hasFadedOut;
	}

	private static void ApplyNewTextureQuality()
	{
		if (m_newTextureQuality == Config.TextureQuality.Unknown)
		{
			return;
		}
		try
		{
			Config config = Config.instance;
			if (config.textureQuality != m_newTextureQuality)
			{
				config.textureQuality = m_newTextureQuality;
				config.Save();
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
		m_newTextureQuality = Config.TextureQuality.Unknown;
	}

	private static void Call(OnDoneLoadingDelegate callback)
	{
		if (callback == null)
		{
			return;
		}
		try
		{
			callback();
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}
}
