/*
 * Read-only wrapper over Android shared preferences. Each getter passes the key and a fallback to
 * the Java method of the same name, which returns the fallback when the key is absent. Contains
 * reports whether a key is stored.
 */
using System;
using UnityEngine;

namespace Android {
	public class SharedPreferences : Object {
		public SharedPreferences(AndroidJavaObject raw) : base(raw) {

		}

		public bool GetBoolean(string key, bool defValue) {
			return raw.Call<bool>("getBoolean", key, defValue);
		}

		public float GetFloat(string key, float defValue) {
			return raw.Call<float>("getFloat", key, defValue);
		}

		public int GetInt(string key, int defValue) {
			return raw.Call<int>("getInt", key, defValue);
		}

		public long GetLong(string key, long defValue) {
			return raw.Call<long>("getLong", key, defValue);
		}

		public string GetString(string key, string defValue) {
			return raw.Call<string>("getString", key, defValue);
		}

		public bool Contains(string key) {
			return raw.Call<bool>("contains", key);
		}
	}
}
