using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A career boss: the pictures and lines shown on its card, on the end screen and in the menu
/// taunts, and the ids of its speech sets. The asset is loaded by file name (GameResources) and
/// reads its content from the data file Resources/Bosses/&lt;file&gt;.json on first use. Its name is
/// the translation key of the boss's name; texts are translation keys too.
/// </summary>
public class Boss : ScriptableObject
{
	[Serializable]
	public class Card
	{
		public Texture picture;
	}

	[Serializable]
	public class WonRace
	{
		public Texture picture;
		public string text;
	}

	[Serializable]
	public class LostRace
	{
		public Texture picture;
		public string text;
	}

	[Serializable]
	public class MenuTaunt
	{
		public Texture picture;
		public string text;
	}

	[Serializable]
	public class NotificationTaunt
	{
		public string text;
	}

	[Serializable]
	public class Sounds
	{
		public string tauntId;
		public string wonId;
		public string lostId;
	}

	private bool isLoaded;
	private string m_name;
	private string m_id;
	private Card m_card;
	private WonRace m_wonRace;
	private List<LostRace> m_lostRaces;
	private List<MenuTaunt> m_menuTaunts;
	private int m_menuTauntInterval;
	private NotificationTaunt m_notificationTaunt;
	private Sounds m_sounds;

	public new string name { get { Load(); return m_name; } }
	public string id { get { Load(); return m_id; } }
	public Card card { get { Load(); return m_card; } }
	public WonRace wonRace { get { Load(); return m_wonRace; } }
	public List<LostRace> lostRaces { get { Load(); return m_lostRaces; } }
	public List<MenuTaunt> menuTaunts { get { Load(); return m_menuTaunts; } }

	/// <summary>
	/// A menu taunt shows on every n-th visit of the main menu while the boss is the next one.
	/// </summary>
	public int menuTauntInterval { get { Load(); return m_menuTauntInterval; } }
	public NotificationTaunt notificationTaunt { get { Load(); return m_notificationTaunt; } }
	public Sounds sounds { get { Load(); return m_sounds; } }

	private void Load()
	{
		if (isLoaded)
		{
			return;
		}
		isLoaded = true;

		string file = base.name;
		TextAsset asset = Resources.Load<TextAsset>("Bosses/" + file);
		Dictionary<string, object> data = asset != null ? JSON.DeserializeString(asset.text) : null;
		if (data == null)
		{
			Debug.LogError("Missing boss data: " + file);
			data = new Dictionary<string, object>();
		}

		m_name = data.GetValue<string>("name", file);
		m_id = data.GetValue<string>("id", file);
		m_card = new Card { picture = LoadPicture(GetObject(data, "card")) };
		Dictionary<string, object> won = GetObject(data, "wonRace");
		m_wonRace = new WonRace { picture = LoadPicture(won), text = won.GetValue<string>("text", string.Empty) };
		m_lostRaces = GetList(data, "lostRaces").ConvertAll(x => new LostRace { picture = LoadPicture(x), text = x.GetValue<string>("text", string.Empty) });
		m_menuTaunts = GetList(data, "menuTaunts").ConvertAll(x => new MenuTaunt { picture = LoadPicture(x), text = x.GetValue<string>("text", string.Empty) });
		m_menuTauntInterval = Mathf.Max(1, (int)data.GetValue<long>("menuTauntInterval", 1L));
		m_notificationTaunt = new NotificationTaunt { text = GetObject(data, "notificationTaunt").GetValue<string>("text", string.Empty) };
		Dictionary<string, object> sounds = GetObject(data, "sounds");
		m_sounds = new Sounds
		{
			tauntId = sounds.GetValue<string>("tauntId", string.Empty),
			wonId = sounds.GetValue<string>("wonId", string.Empty),
			lostId = sounds.GetValue<string>("lostId", string.Empty)
		};
	}

	private static Dictionary<string, object> GetObject(Dictionary<string, object> data, string key)
	{
		object value;
		return data.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
	}

	private static List<Dictionary<string, object>> GetList(Dictionary<string, object> data, string key)
	{
		List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
		object value;
		if (data.TryGetValue(key, out value) && value is List<object>)
		{
			foreach (object entry in (List<object>)value)
			{
				if (entry is Dictionary<string, object>)
				{
					list.Add((Dictionary<string, object>)entry);
				}
			}
		}
		return list;
	}

	private static Texture LoadPicture(Dictionary<string, object> data)
	{
		string path = data.GetValue<string>("picture", null);
		return string.IsNullOrEmpty(path) ? null : GameResources.LoadTexture(path);
	}
}
