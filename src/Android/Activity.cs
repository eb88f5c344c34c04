/*
 * Wraps a Unity proxy of an Android activity. Each property or call asks the Java side again and
 * wraps the result in a new wrapper, which registers it with the current DisposePool.
 */
using System;
using UnityEngine;

namespace Android {
	public class Activity : Object {
		public Activity (AndroidJavaObject raw) : base(raw) {

		}

		public Window window {
			get { return new Window(raw.Call<AndroidJavaObject>("getWindow")); }
		}

		public SharedPreferences GetSharedPreferences(string name, int mode) {
			return new SharedPreferences(raw.Call<AndroidJavaObject>("getSharedPreferences", name, mode));
		}

		public void StartActivity(Intent intent) {
			raw.Call("startActivity", intent.raw);
		}

		public PackageManager packageManager {
			get { return new PackageManager(raw.Call<AndroidJavaObject>("getPackageManager")); }
		}
	}
}
