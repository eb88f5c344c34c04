/*
 * Defines the event records fetched from the server, the list that holds them, and a file-backed
 * cache that loads that list. CachedGameEvents maps a response dictionary into a GameEvents object
 * and stores it as JSON in current.msm2 under the user cache directory. Long values become
 * DateTime through a custom mapping rule. Equality checks every field and compares event lists
 * element by element, so the same events in another order count as different. Atlas definitions
 * pair a category and name with optional sprite names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net.OM;
using UnityEngine;
namespace Drasania.Net {

	public class GameEvent : IEquatable<GameEvent> {
		public string id;
		public string category;
		public DateTime startDate;
		public DateTime endDate;
		public Dictionary<string, string> texts = new Dictionary<string, string>();
		public Dictionary<string, string> fileUrls = new Dictionary<string, string>();
		public List<string> files = new List<string>();

		/// <summary>
		/// Compares every field; the two dictionaries and the file list go through IsContentEqual
		/// rather than reference comparison.
		/// </summary>
		public bool Equals(GameEvent other) {
			var idEqual = id == other.id;
			var categoryEqual = category == other.category;
			var textsEqual = texts.IsContentEqual(other.texts);
			var fileUrlsEqual = fileUrls.IsContentEqual(other.fileUrls);
			var filesEqual = files.IsContentEqual(other.files);

			var datesEqual = startDate.Equals(other.startDate)
				&& endDate.Equals(other.endDate);

			return idEqual && categoryEqual && textsEqual
				&& fileUrlsEqual && filesEqual && datesEqual;
		}
	}

	public class GameEvents : CachedItem<GameEvents> {
		public List<GameEvent> events = new List<GameEvent>();

		/// <summary>
		/// Lists of different length differ at once; otherwise events are paired by index, so order
		/// matters.
		/// </summary>
		public override bool Equals(GameEvents other) {
			if (events.Count != other.events.Count) {
				return false;
			}

			var equal = true;
			// The loop body is empty: the increment clause ANDs each pair's result into equal, and
			// the condition stops at the first mismatch.
			for (var i = 0; i < events.Count && equal; equal &= events[i].Equals(other.events[i]), i++) {
			}
			return equal;
		}
	}

	public class CachedGameEvents : FileCached<GameEvents> {
		public int updateCount;

		public CachedGameEvents(string userCacheDirectory)
			: base(FileCacheType.JSON, Path.Combine(userCacheDirectory, "current.msm2"), true, false, "getcurrentgameevents") {
			// Sets the base class's staleness window to 10 * 60 = 600 seconds and its retry
			// interval to 7 seconds.
			staleAfterSeconds = 10 * 60;
			retryAfterSeconds = 7;
		}

		protected override GameEvents CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData) {
			// The custom rule turns long values into DateTime through
			// TimeUtil.ServerMillisToDateTime, which is how startDate and endDate get filled from
			// server millisecond timestamps.
			var events = ObjectMapper.MapFromDictionary<GameEvents>(responseData, new CustomMapRule(
				typeof(long),
				typeof(DateTime),
				delegate(object serverMillis) {
					var dateTime = TimeUtil.ServerMillisToDateTime((long)serverMillis);
					return dateTime;
				}
			));

			return events;
		}
	}

	public class GameEventAtlasDefinition {	
		public string category { get; private set; }
		public string name { get; private set; }
		public string[] spriteNames;

		/// <summary>
		/// Chains to the params constructor with a null array, so spriteNames stays null rather
		/// than empty.
		/// </summary>
		public GameEventAtlasDefinition(string category, string name) : this(category, name, null) {
		}

		public GameEventAtlasDefinition(string category, string name, params string[] spriteNames) {
			this.category = category;
			this.name = name;
			this.spriteNames = spriteNames;
		}
	}
}
