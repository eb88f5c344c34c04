/*
 * Wraps android.net.Uri. The string and System.Uri constructors parse text with the static parse
 * of the cached Java class, using the System.Uri's original string.
 */
using System;
using UnityEngine;

namespace Android {
	public class Uri : Object {
		static AndroidJavaClass rawClass;

		static Uri() {
			rawClass = new AndroidJavaClass("android.net.Uri");
		}

		public Uri() : base(new AndroidJavaObject("android.net.Uri")) {}

		public Uri(string str) : base(rawClass.CallStatic<AndroidJavaObject>("parse", str)) { }
        public Uri(System.Uri u) : this(u.OriginalString) { }
	}
}
