/*
 * Builds an android.content.Intent through its Java proxy. The parameterless constructor makes an
 * empty intent, and the other one then sets action and data on it. The setters discard the intent
 * that Java returns.
 */
using System;
using UnityEngine;

namespace Android {
	public class Intent : Object {
		public Intent ()
			: base(new AndroidJavaObject("android.content.Intent"))
		{

		}

		public Intent(String action, Uri data) : this() {
			SetAction(action);
			SetData(data);
		}

		public void SetAction(String action) {
			raw.Call<AndroidJavaObject>("setAction", action);
		}

		public void SetData(Uri data) {
			raw.Call<AndroidJavaObject>("setData", data.raw);
		}

        public void SetPackage(String package) {
            raw.Call<AndroidJavaObject>("setPackage", package);
        }
    }
}
