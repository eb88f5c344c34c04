/*
 * Wraps an Android window. currentFocus wraps the focused view in a new View on each read.
 */
using System;
using UnityEngine;

namespace Android {
	public class Window : Object {
		public Window(AndroidJavaObject raw) : base(raw) {

		}

		public View currentFocus {
			get { return new View(raw.Call<AndroidJavaObject>("getCurrentFocus")); }
		}
	}
}
