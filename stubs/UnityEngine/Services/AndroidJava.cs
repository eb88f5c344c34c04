// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // There is no Java VM: a call returns the default of its type; fields keep what is set on them.
    public class AndroidJavaObject : IDisposable
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();
        static readonly Dictionary<string, object> staticFields = new Dictionary<string, object>
        {
            // The player's activity: an object whose calls do nothing.
            { "com.unity3d.player.UnityPlayer.currentActivity", new AndroidJavaObject("android.app.Activity") },
        };
        readonly string className;

        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className ?? "";
        }

        public void Call(string methodName, params object[] args) { }
        public ReturnType Call<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }

        public FieldType Get<FieldType>(string fieldName)
        {
            object v;
            return fields.TryGetValue(fieldName, out v) && v is FieldType ? (FieldType)v : default(FieldType);
        }

        public void Set<FieldType>(string fieldName, FieldType val) { fields[fieldName] = val; }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            object v;
            lock (staticFields)
                return staticFields.TryGetValue(className + "." + fieldName, out v) && v is FieldType ? (FieldType)v : default(FieldType);
        }

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
