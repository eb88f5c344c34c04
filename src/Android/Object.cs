/*
 * Base of the Android wrappers. It holds a non-null Java proxy, registers it with the current
 * DisposePool on construction, and forwards ToString to Java's toString.
 */
using System;
using UnityEngine;

namespace Android {
	public class Object {
		AndroidJavaObject _raw;
		
		public Object(AndroidJavaObject raw) {
			if(raw == null)
				throw new NullReferenceException("AndroidJavaObject received is null");
			this._raw = raw;
			DisposePool.AddDisposable(raw);
		}

		public AndroidJavaObject raw {
			get { return this._raw; }
		}

		public override string ToString() {
			return this._raw.Call<string>("toString");
		}
	}
}
