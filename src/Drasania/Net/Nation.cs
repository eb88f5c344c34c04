/*
 * Loads nations once from a three-column CSV of id, name and native name into a list and an id
 * lookup, then passes that lookup to Region.LoadRegions. The nations property and GetNation both
 * call LoadNations first, so whichever runs first triggers the load. Display names fall back to
 * name when the current language is not listed for the nation or the native name is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	[Serializable]
	public class Nation
	{
		public string id { get; private set; }
		public string name { get; private set; }
		public string nativeName { get; private set; }
		public List<Region> regions { get; private set; }

		private Dictionary<string, Region> regionsById;

		public Nation() { }
		/// <summary>
		/// The LoadNations call here returns at once during loading, because m_nations is assigned
		/// before the CSV is read.
		/// </summary>
		private Nation(string id, string name, string nativeName)
		{
			LoadNations();
			this.id = id;
			this.name = name;
			this.nativeName = nativeName;
			this.regions = new List<Region>();
			this.regionsById = new Dictionary<string, Region>();
		}

		private static List<Nation> m_nations;
		public static List<Nation> nations
		{
			get
			{
				if (m_nations == null)
				{
					LoadNations();
				}
				return m_nations;
			}
		}

		private static Dictionary<string, Nation> nationsById;
		private static string NationsPath { get { return Path.Combine(Paths.AppContentDataPath, "TurboNet/Nations.csv"); } }

		/// <summary>
		/// A null or empty id returns null silently, and an unknown id logs an error and returns
		/// null.
		/// </summary>
		public static Nation GetNation(string id)
		{
			LoadNations();
			Nation nation = null;
			if (!string.IsNullOrEmpty(id) && !nationsById.TryGetValue(id, out nation))
			{
				Debug.LogError("Unknown nation id=" + id);
			}
			return nation;
		}

		public Region GetRegion(string id)
		{
			Region region = null;
			if (!string.IsNullOrEmpty(id) && !regionsById.TryGetValue(id, out region))
			{
				Debug.LogError("Unknown region id=" + id);
			}
			return region;
		}

		public string GetNativeNameForCurrentLanguage()
		{
			return Language.HasLanguageInNation(Language.CurrentLanguage(), this.id) ? TryGetNativeName() : this.name;
		}

		public string TryGetNativeName()
		{
			return string.IsNullOrEmpty(this.nativeName) ? this.name : this.nativeName;
		}

		public void AddRegion(Region region)
		{
			regions.Add(region);
			// Dictionary.Add throws on a duplicate region id, after the region has already been
			// appended to regions.
			regionsById.Add(region.id, region);
		}

		private static void LoadNations()
		{
			if (m_nations != null)
			{
				return;
			}

			Debug.Log("Loading Nations.");
			// Assigning m_nations before reading lets the nested calls from the constructor see
			// the load as done. 250 is only an initial capacity.
			m_nations = new List<Nation>(250);
			nationsById = new Dictionary<string, Nation>(250);

			string[] entries = new string[3];
			using (CSVReader reader = new CSVReader(NationsPath))
			{
				while (reader.ReadNextLine(entries))
				{
					Nation nation = new Nation(entries[0], entries[1], entries[2]);
					m_nations.Add(nation);
					nationsById.Add(nation.id, nation);
				}
			}

			Region.LoadRegions(nationsById);
		}

		public override string ToString()
		{
			return name;
		}
	}
}
