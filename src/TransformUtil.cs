/*
 * Extension methods that replace one axis of a Transform's local position, or add an offset to it.
 */
using UnityEngine;

public static class TransformUtil
{
		#region Position Setters.
		public static void SetLocalPositionX (this Transform t, float x)
		{
		// localPosition returns a Vector3 copy, so the value is edited in a local and assigned
		// back; assigning to t.localPosition.x directly does not compile.
		var p = t.localPosition;
		p.x = x;
		t.localPosition = p;
		}

		public static void SetLocalPositionY (this Transform t, float y)
		{
		var p = t.localPosition;
		p.y = y;
		t.localPosition = p;
		}

		public static void SetLocalPositionZ (this Transform t, float z)
		{
		var p = t.localPosition;
		p.z = z;
		t.localPosition = p;
		}

		public static void AddLocalPosition (this Transform t, Vector3 offset)
		{
		Vector3 p = t.localPosition;
		p += offset;
		t.localPosition = p;
		}
		#endregion
}
