/*
 * Logs the calling method's name and its source file, line and column; calls compile away unless
 * UNITY_EDITOR is defined.
 */
using System.Diagnostics;
using System.Reflection;

public static class DebugTrace
{
	[Conditional("UNITY_EDITOR")]
	public static void Trace()
	{
		// Skipping one frame drops Trace itself, so frame 0 is the caller.
		StackTrace stackTrace = new StackTrace(1, true);
		StackFrame frame = stackTrace.GetFrames()[0];
		MethodBase method = frame.GetMethod();

		UnityEngine.Debug.Log(method.Name + "\n" + frame.GetFileName() + ":" + frame.GetFileLineNumber() + ":" + frame.GetFileColumnNumber());
	}
}
