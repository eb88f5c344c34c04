/*
 * Wraps the Java package manager. QueryIntentActivities copies the matching entries into an
 * Android.List of raw Java objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Android {
    public class PackageManager : Object {
        public PackageManager(AndroidJavaObject raw) : base(raw) { }

        public List<AndroidJavaObject> QueryIntentActivities(Intent intent, int flags) {
            return new List<AndroidJavaObject>(raw.Call<AndroidJavaObject>("queryIntentActivities", intent.raw, flags));
        }
    }
}
