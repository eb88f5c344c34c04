/*
 * Builds identifier strings from the device ID, the current tick count and a random number.
 */
using System;
using UnityEngine;

public static class UUID {
	public static string deviceId {
		get {
			if (device == null) {
				device = SystemInfo.deviceUniqueIdentifier;
			}
			return device;
		}
	}

	private static string session;
	public static string installationId {
		get {
			// Generated once and cached in a static field, so it stays the same until the app
			// restarts.
			return session ?? (session = Generate(null));
		}
	}

	public static string Generate(string prefix=null) {
		var dash = "-";
		
		if (string.IsNullOrEmpty(prefix)) {
			prefix = string.Empty;
			dash = string.Empty;
		}

		var type = "a"; //a for "always random"

		var now    = TimeUtil.serverTimeIfAvailable.Ticks;
		var rand   = UnityEngine.Random.Range(Int32.MinValue, Int32.MaxValue);
		
		// Example: prefix "inv" gives "inv-a-<deviceId>-<ticks as 16 hex digits>-<random as 8 hex
		// digits>". A null or empty prefix drops the prefix and its dash, so the result starts
		// with "a-". A negative random value prints as its 8-digit two's-complement hex.
		return string.Format("{0}{1}{2}-{3}-{4:x16}-{5:x8}", prefix, dash, type, deviceId, now, rand);
	}

	public static string Timestamp() {
		var now    = TimeUtil.serverTimeIfAvailable.Ticks;
		var result = string.Format("{0:x16}", now);
		return result;
	}

	private static string device = null;
}
