using UnityEngine;

/// <summary>
/// One component of type T per running game. The instance is the one already in the scene, or a
/// new GameObject named after T carrying it. Init runs once per instance, before the first caller
/// of instance gets it back. Singletons that must outlive a scene load call DontDestroyOnLoad in
/// their own Init; the rest go with their scene, and the next access creates a new one.
/// </summary>
public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
	private static T m_instance;

	private bool m_isInitialized;

	public static T instance
	{
		get
		{
			if (m_instance == null)
			{
				T existing = FindObjectOfType<T>();
				if (existing == null)
				{
					// AddComponent runs Awake, which registers the new component; a subclass that
					// declares its own Awake is registered just below instead.
					var gameObject = new GameObject(typeof(T).Name);
					existing = gameObject.AddComponent<T>();
				}
				Register(existing);
			}
			return m_instance;
		}
	}

	public static bool hasInstance
	{
		get { return m_instance != null; }
	}

	/// <summary>
	/// The instance if there is one (registered or found in the scene); never creates one.
	/// </summary>
	public static T weakInstance
	{
		get
		{
			if (m_instance == null)
			{
				T existing = FindObjectOfType<T>();
				if (existing != null)
				{
					Register(existing);
				}
			}
			return m_instance;
		}
	}

	public static void EnsureExistance()
	{
		var ensured = instance;
	}

	/// <summary>
	/// The first live component becomes the instance; a later duplicate stays unregistered. The
	/// instance is set before Init, so Init may itself read instance.
	/// </summary>
	private static void Register(T candidate)
	{
		if (candidate == null)
		{
			return;
		}
		if (m_instance == null)
		{
			m_instance = candidate;
		}
		else if (m_instance != candidate)
		{
			Debug.LogWarning("A second " + typeof(T).Name + " was created; the first one stays the instance.");
			return;
		}
		if (!candidate.m_isInitialized)
		{
			candidate.m_isInitialized = true;
			candidate.Init();
		}
	}

	protected virtual void Awake()
	{
		Register((T)this);
	}

	protected virtual void Init()
	{
	}

	protected virtual void OnDestroy()
	{
		if (ReferenceEquals(m_instance, this))
		{
			m_instance = null;
		}
	}
}
