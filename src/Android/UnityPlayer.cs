/*
 * Holds one Java class proxy for Unity's player class, created by the static constructor.
 * currentActivity wraps the activity field anew on every read.
 */
using UnityEngine;

namespace Android {
	public static class UnityPlayer {
		static AndroidJavaClass unityPlayer;
		
		static UnityPlayer() {
			unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
		}

		public static AndroidJavaClass raw {
			get { return unityPlayer; }
		}

		static public Activity currentActivity {
			get { return new Activity(unityPlayer.GetStatic<AndroidJavaObject>("currentActivity")); }
		}
	}
}
