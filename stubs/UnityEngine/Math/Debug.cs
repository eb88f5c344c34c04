// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string condition, string stackTrace)
        {
            Console.Error.WriteLine("[" + type + "] " + condition);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Error.WriteLine(stackTrace);
            Application.RaiseLog(condition, stackTrace, type);
        }
        static string Trace(LogType type) => type == LogType.Log || type == LogType.Warning ? "" : new System.Diagnostics.StackTrace(3, true).ToString();
        static void Emit(LogType type, object message) => Write(type, message == null ? "Null" : message.ToString(), Trace(type));
        static void EmitFormat(LogType type, string format, object[] args) => Write(type, args == null || args.Length == 0 ? format : string.Format(format, args), Trace(type));

        public static void Log(object message) => Emit(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here, while Unity uses it to highlight that object when
        /// the Console entry is selected.
        /// </summary>
        public static void Log(object message, Object context) => Emit(LogType.Log, message);
        public static void LogWarning(object message) => Emit(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);
        public static void LogError(object message) => Emit(LogType.Error, message);
        public static void LogFormat(string format, params object[] args) => EmitFormat(LogType.Log, format, args);
        public static void LogWarningFormat(string format, params object[] args) => EmitFormat(LogType.Warning, format, args);
        public static void LogErrorFormat(string format, params object[] args) => EmitFormat(LogType.Error, format, args);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) { Write(LogType.Exception, "Null", ""); return; }
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message); }

        /// <summary>
        /// Draws nothing in this stub, while Unity shows the line in the Scene view for the given
        /// duration.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        /// <summary>
        /// Does nothing here, while Unity pauses the editor.
        /// </summary>
        public static void DebugBreak() { }
    }
}
